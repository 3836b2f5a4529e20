/*
 * Hashtags with their followed content; ss is a public field, and the list starts empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class HashtagListFollowed
    {
        public ServiceStatus ss;

        public List<HashtagInfoFollowed> Hashtags { get; set; }

        public HashtagListFollowed()
        {
            ss = new ServiceStatus();
            Hashtags = new List<HashtagInfoFollowed>();
        }
    }
}
