/*
 * Extends CustomerBase with login tracking, status and a nullable deletion date.
 */
namespace recapweb.Models.DataBase
{
    public class Customer : CustomerBase
    {
        public Nullable<DateTime> lastLogin { get; set; }
        public Nullable<DateTime> failedLogin { get; set; }
        public int failedLoginCount { get; set; }
        public int status { get; set; }
        public Nullable<DateTime> dateDeleted { get; set; }
    }
}
