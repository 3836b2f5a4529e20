/*
 * A phone number with a one-character type.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerPhoneBase
    {
        public char phoneType { get; set; }
        public string phoneNumber { get; set; }
    }
}
