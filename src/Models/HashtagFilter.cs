/*
 * Holds one hashtag with its owning customer and the clips, recaps and related customers tied to
 * it, each kept as a list of ids and a list of names.
 */
using System.Collections.Generic;
namespace recapweb.Models
{
    public class HashtagFilter
    {
        public ulong hashtagId { get; set; }
        public ulong ownerCustomerId { get; set; }
        public string hashtagName { get; set; }
        public string ownerCustomerName { get; set; }

        /// <summary>
        /// Each list starts empty rather than null, so callers can add straight away; nothing here
        /// keeps an id list and its name list the same length.
        /// </summary>
        public List<ulong> ClipIds { get; set; } = new List<ulong>();
        public List<ulong> RecapIds { get; set; } = new List<ulong>();
        public List<ulong> relatedCustomerIds { get; set; } = new List<ulong>();
        public List<string> ClipNames { get; set; } = new List<string>();
        public List<string> RecapNames { get; set; } = new List<string>();
        public List<string> relatedCustomerNames { get; set; } = new List<string>();

    }
}
