/*
 * Request models for hashtag operations. A base holds only the name, the update form adds the
 * hashtag id, and the delete form is keyed by customer id and hashtag id.
 */
namespace recapweb.Interfaces
{
    public class inHashtagBase
    {
        public string hashtagName { get; set; }
    }

    public class inUpdatingHashtag : inHashtagBase
    {
        public ulong hashtagId { get; set; }
    }

    public class inDeleteHashtag
    {
        public ulong customerId { get; set; }
        public ulong hashtagId { get; set; }
    }
}
