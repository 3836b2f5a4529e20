/*
 * Hashtags with per-recap clip data and an outcome; ss starts as success and the list starts
 * empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class HashtagListClipsFollowed
    {
        public ServiceStatus ss { get; set; }

        public List<HashtagInfoClipsFollowed> Hashtags { get; set; }

        public HashtagListClipsFollowed()
        {
            ss = new ServiceStatus();
            Hashtags = new List<HashtagInfoClipsFollowed>();
        }
    }
}
