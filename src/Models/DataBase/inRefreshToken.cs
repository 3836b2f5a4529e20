/*
 * A customer id with a device token and the device's id, name and type.
 */
namespace recapweb.Models.DataBase
{
    public class inRefreshToken
    {
        public int customerId { get; set; }

        public string tokenDevice { get; set; }

        public string deviceId { get; set; }
        public string deviceName { get; set; }


        public string deviceType { get; set; }
    }
}
