/*
 * Links one clip id to one hashtag id.
 */
using recapweb.Models.DataBase;

namespace recapweb.Interfaces
{
    public class inClipHashtag
    {
        public ulong clipId { get; set; }
        public ulong hashtagId { get; set; }
    }
}
