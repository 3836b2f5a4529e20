/*
 * A mail address with its id.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerMail : CustomerMailBase
    {
        public ulong mailId { get; set; }
    }
}
