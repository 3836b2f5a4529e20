/*
 * Links one recap to several hashtag ids.
 */
namespace recapweb.Models.DataBase
{
    public class HashtagRecapInfo
    {
        public List<ulong> hashtagId { get; set; }
        public ulong recapId { get; set; }
    }
}
