/*
 * Links a customer to a sport category.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerSubscribeSportCategoriesIn
    {
        public ulong customerId { get; set; }
        public ulong categoryId { get; set; }
    }
}
