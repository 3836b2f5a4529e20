/*
 * Groups customers, recaps, recaps with clips, and clips; no constructor fills the lists, so each
 * one starts null.
 */
namespace recapweb.Models.DataBase
{
  
    public class CustomerRecapsClips
    {
        public List<CustomerInfoClipsFollowed> customers { get; set; }

        public List<Recap> recaps { get; set; }

        public List<RecapInfoClips> recapInfoClips { get; set; }

        public List<Clip> clips { get; set; }

    }
}
