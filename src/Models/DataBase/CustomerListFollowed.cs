/*
 * Followed customers and hashtags without per-recap clip lists; ss is a public field, and both
 * lists start empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerListFollowed
    {
        public ServiceStatus ss;
        public List<CustomerInfoFollowed> Customers { get; set; }

        public List<HashtagInfoFollowed> Hashtags { get; set; }

        public CustomerListFollowed()
        {
            ss = new ServiceStatus();
            Customers = new List<CustomerInfoFollowed>();
            Hashtags = new List<HashtagInfoFollowed>();
        }
    }
}
