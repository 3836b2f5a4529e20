/*
 * A device token paired with a mail address.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerTokenMailAddress
    {
        public string tokenDevice { get; set; }
        public string mailAddress { get; set; }
    }
}
