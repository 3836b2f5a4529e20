/*
 * Input model that pairs a clip id with a uri and a banner image string.
 */
namespace recapweb.Interfaces
{
     public class BannerIn
    {
        public ulong clipId { get; set; }
        public string uri { get; set; }
        public string bannerImage { get; set; }
    }
}
