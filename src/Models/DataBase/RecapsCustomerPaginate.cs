/*
 * Customer id with optional filters: recap ids to exclude, a count to take and a title; null means
 * the filter is absent.
 */
namespace recapweb.Models.DataBase
{
    public class RecapsCustomerPaginate
    {
        public ulong customerId { get; set; }

        public List<ulong>? recapIdsExclude { get; set; }

        public int? takeNumber { get; set; }

        public string? recapTitle { get; set; }
    }
}
