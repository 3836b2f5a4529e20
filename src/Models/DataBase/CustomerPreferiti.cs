/*
 * Pairs a clip id with a customer id.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerPreferiti
    {
        public ulong clipId{ get; set; }

        public ulong customerId { get; set; }

    }
}
