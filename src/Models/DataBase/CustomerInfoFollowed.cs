/*
 * Like CustomerInfoClipsFollowed, but its recaps are plain Recap objects, so no per-recap clip
 * list is held.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerInfoFollowed : Customer
    {
        public ServiceStatus ss;
        public List<Clip> Clips { get; set; }
        public List<Recap> Recaps { get; set; }
        
        public List<Recap> RecapsLive { get; set; }
        
        public List<Hashtag> Hashtags { get; set; }

        public CustomerInfoFollowed() : base()
        {
            ss = new ServiceStatus();
            Clips = new List<Clip>();
            Recaps = new List<Recap>();
            RecapsLive = new List<Recap>();
            
            Hashtags = new List<Hashtag>();
        }
    }
}
