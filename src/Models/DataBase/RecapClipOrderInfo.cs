/*
 * A recap id with an optional clip-order map.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class RecapClipOrderInfo
    {
        public ulong recapId { get; set; }

        // <clipId,<order_IN_Recap_ClipId>>
        public Dictionary<ulong,int>? clipOrder { get; set; }


    }
}
