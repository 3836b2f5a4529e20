/*
 * Links a recap id to a clip id.
 */
namespace recapweb.Models.DataBase
{
    public class RecapClipInfo
    {
        public ulong recapId { get; set; }
        public ulong clipId { get; set; }
    }
}
