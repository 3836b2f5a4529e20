/*
 * A phone number with its id.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerPhone : CustomerPhoneBase
    {
        public ulong phoneId { get; set; }
    }
}
