/*
 * Hashtag detail built on ModelInfo<Hashtag>, with clips, recaps, live recaps and a clip count.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class HashtagInfo : ModelInfo<Hashtag>
    {
        public List<Clip> Clips { get; set; }
        public List<Recap> Recaps { get; set; }

        public List<Recap> RecapsLive { get; set; }

        public int clipCount { get; set; }

        /// <summary>
        /// Sets the three lists to empty; clipCount is untouched.
        /// </summary>
        public override void ConstructModel()
        {
            Clips = new List<Clip>();
            Recaps = new List<Recap>();
            RecapsLive = new List<Recap>();
        }
    }
}
