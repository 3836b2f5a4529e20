/*
 * A role id with its description.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerRole
    {
        public ulong roleId { get; set; }
        public string roleDescription { get; set; }
    }
}
