/*
 * A recap id with its live start date.
 */
namespace recapweb.Models.DataBase
{
    public class RecapLiveDateInfo
    {
        public ulong recapId { get; set; }
        public DateTime liveStartDate { get; set; }
        


    }
}
