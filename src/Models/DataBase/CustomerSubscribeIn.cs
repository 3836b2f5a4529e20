/*
 * Links a customer to a customer they follow.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerSubscribeIn
    {
        public ulong customerId { get; set; }
        public ulong followedCustomerId { get; set; }
    }
}
