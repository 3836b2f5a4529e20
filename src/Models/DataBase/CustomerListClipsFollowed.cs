/*
 * Followed customers and hashtags with their clip data; the constructor sets ss to success and
 * both lists to empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerListClipsFollowed
    {
        public ServiceStatus ss { get; set; }

        public List<CustomerInfoClipsFollowed> Customers { get; set; }

        public List<HashtagInfoClipsFollowed> Hashtags { get; set; }

        public CustomerListClipsFollowed()
        {
            ss = new ServiceStatus();
            Customers = new List<CustomerInfoClipsFollowed>();
            Hashtags = new List<HashtagInfoClipsFollowed>();
        }
    }
}
