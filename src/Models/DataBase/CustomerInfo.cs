/*
 * Customer profile bundle: outcome, customer record, contact lists, follower and content counters,
 * and a description.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerInfo
    {
        public ServiceStatus ss { get; set; }
        public Customer customer { get; set; }
        public List<recapweb.Interfaces.Addresses> Addresses { get; set; }
        public List<CustomerMail> mails { get; set; }
        public List<CustomerPhone> phones { get; set; }
        public ulong FollowersCount { get; set; }
        public ulong FollowingCount { get; set; }
        public ulong LiveCount { get; set; }
        public ulong RecapCount { get; set; }
        public ulong ClipsCount { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// All three lists start empty and ss starts as success; customer is left null.
        /// </summary>
        public CustomerInfo()
        {
            ss = new ServiceStatus();
            Addresses = new List<recapweb.Interfaces.Addresses>();
            mails = new List<CustomerMail>();
            phones = new List<CustomerPhone>();

        }
    }
}
