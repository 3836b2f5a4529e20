/*
 * Customer search criteria; dateDeleted is nullable, so it can be left out.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerFilter
    {
        public ulong customerId { get; set; }
        public string account { get; set; }
        public string name { get; set; }
        public string lastName { get; set; }
        public ulong roleId { get; set; }
        public int status { get; set; }
        public Nullable<DateTime> dateDeleted { get; set; }
    }
}
