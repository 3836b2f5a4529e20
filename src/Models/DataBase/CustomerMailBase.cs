/*
 * One mail address.
 */
namespace recapweb.Models.DataBase
{
    public class CustomerMailBase
    {        
        public string mail { get; set; }
    }
}
