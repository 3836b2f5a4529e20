/*
 * A customer and a recap with a list of hashtag texts.
 */
namespace recapweb.Models.DataBase
{
    public class inCreateHashtag
    {
        public ulong customerId { get; set; }

        public ulong recapId { get; set; }
        
        public List<string> hashTags { get; set; }
    }
}
