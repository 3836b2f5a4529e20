/*
 * A Recap that also holds its clips; the list starts empty.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class RecapInfoClips : Recap
    {

        public List<Clip> Clips { get; set; }

        public RecapInfoClips() : base()
        {
            Clips = new List<Clip>();
        }
        
    }
}
