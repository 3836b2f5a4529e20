/*
 * Links one hashtag to one recap by their numeric ids.
 */
namespace recapweb.Models
{
    public class FollowedHashtag
    {
        public ulong hashtagId { get; set; }
        public ulong recapId { get; set; }
    }
}
