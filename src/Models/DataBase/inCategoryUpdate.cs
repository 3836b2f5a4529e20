/*
 * A category id with its new description.
 */
namespace recapweb.Models.DataBase
{
    public class inCategoryUpdate
    {
        public ulong id { get; set; }
        public string description { get; set; }
    }
}
