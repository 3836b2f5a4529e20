/*
 * Core customer fields shared by Customer and inUpdateCustomer, including role, profile image,
 * device token, activation code and first-access flag.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerBase
    {
        public ulong customerId { get; set; }
        public string account { get; set; }
        public string passowrd { get; set; }
        public string name { get; set; }
        public string lastname { get; set; }
        public ulong roleId { get; set; }
        public string Description { get; set; }
        public string imageProfilo { get; set; }
        public string tokenDevice { get; set; }
        public string activationCode { get; set; }
        public int firstaccess { get; set; }
    }
}
