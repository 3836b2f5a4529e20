/*
 * Links a customer to a clip they like.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerLikeClipIn
    {
        public ulong customerId { get; set; }
        public ulong clipId { get; set; }
    }
}
