/*
 * A Hashtag with its clips, recaps and live recaps as plain Recap objects; all three start empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class HashtagInfoFollowed : Hashtag
    {
        public List<Clip> Clips { get; set; }
        public List<Recap> Recaps { get; set; }
        
        public List<Recap> RecapsLive { get; set; }


        public HashtagInfoFollowed()
        {
            Clips = new List<Clip>();
            Recaps = new List<Recap>();
            RecapsLive = new List<Recap>();
        }
    }
}
