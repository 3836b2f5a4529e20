/*
 * A list of customers with an outcome status.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class CustomerList
    {
        public ServiceStatus ss { get; set; }

        public List<Customer> Customers { get; set; }

        public CustomerList()
        {
            ss = new ServiceStatus();
        }

        /// <summary>
        /// Chains to the parameterless constructor so ss is set; Customers is left null when that
        /// constructor is used on its own.
        /// </summary>
        public CustomerList(List<Customer> customers) : this()
        {
            Customers = customers;
        }
    }
}
