/*
 * Customer update input. It adds address, mail and phone data to CustomerBase in two forms: nested
 * objects and flat properties.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class inUpdateCustomer : CustomerBase
    {
        /// <summary>
        /// Address, Mail and Phone are public fields that sit beside the flat address, mail and
        /// phone properties below; nothing in this class keeps the two forms in step.
        /// </summary>
        public Addresses Address;
        public CustomerMailBase Mail;
        public CustomerPhone Phone;
        public string addressStreet { get; set; }
        public string addressCity { get; set; }
        public string addressProvince { get; set; }
        public string addressZip { get; set; }
        public string addressCountry { get; set; }
        public string mail { get; set; }
        public ulong phoneId { get; set; }
        public char phoneType { get; set; }
        public string phoneNumber { get; set; }

    }
}
