/*
 * A Hashtag with its clips, recaps and live recaps, each recap carrying its own clips; all three
 * start empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class HashtagInfoClipsFollowed : Hashtag
    {
        public List<Clip> Clips { get; set; }
        public List<RecapInfoClips> Recaps { get; set; }

        public List<RecapInfoClips> RecapsLive { get; set; }


        public HashtagInfoClipsFollowed()
        {
            Clips = new List<Clip>();
            Recaps = new List<RecapInfoClips>();
            RecapsLive = new List<RecapInfoClips>();
        }
    }
}
