/*
 * Plain data holder for clip selection: recap and customer ids, hashtag ids (empty list by
 * default), and a video-file flag.
 */
using System.Collections.Generic;

namespace recapweb.Models
{
    public class ClipFilter
    {
        public ulong recapId { get; set; }
        public ulong customerId { get; set; }
        public List<ulong> hashtagsIds { get; set; } = new List<ulong>();
        public bool GetVideoFiles { get; set; }

    }
}
