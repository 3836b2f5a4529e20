/*
 * Links a hashtag id to a clip id.
 */
namespace recapweb.Models.DataBase
{
    public class HashtagClipInfo
    {
        public ulong hashtagId { get; set; }
        public ulong clipId { get; set; }
    }
}
