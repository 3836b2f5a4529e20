/*
 * Customer account states, each with a Display label for presentation.
 */
using System.ComponentModel.DataAnnotations;

namespace recapweb.Interfaces
{
    public enum CustomerStatus
    {
        /// <summary>
        /// Registered is also assigned 0, so a numeric 0 converts back to disable and the two
        /// cannot be told apart.
        /// </summary>
        [Display(Name = "Disable")]
        disable = 0,

        
        [Display(Name = "Enable")]
        enable = 1,


        [Display(Name = "Delete")]
        delete = 2,

        /// <summary>
        /// registrato, non ancora confermato
        /// </summary>
        registered = 0
    }
}
