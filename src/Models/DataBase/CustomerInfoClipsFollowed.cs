/*
 * A Customer together with that customer's clips, recaps, live recaps and hashtags, each recap
 * holding its own clips.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerInfoClipsFollowed : Customer
    {
        /// <summary>
        /// ss is a public field, not a property; the constructor sets it to success and every list
        /// to empty.
        /// </summary>
        public ServiceStatus ss;
        public List<Clip> Clips { get; set; }

        public List<RecapInfoClips> Recaps { get; set; }

        public List<RecapInfoClips> RecapsLive { get; set; }
        
        public List<HashtagInfoClipsFollowed> Hashtags { get; set; }

        public CustomerInfoClipsFollowed() : base()
        {
            ss = new ServiceStatus();
            Clips = new List<Clip>();
            Recaps = new List<RecapInfoClips>();
            RecapsLive = new List<RecapInfoClips>();
            
            Hashtags = new List<HashtagInfoClipsFollowed>();
        }
    }
}
