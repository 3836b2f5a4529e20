/*
 * Customer roles are numbered 5 to 9 explicitly, so reordering members never changes a role's
 * value. The Display attributes give each role a label.
 */
using System.ComponentModel.DataAnnotations;

namespace recapweb.Interfaces
{
    public enum CustomerRoleId
    {
        [Display(Name = "Base")]
        Base = 5,

        [Display(Name = "Certificate")]
        Certificate = 6,

        [Display(Name = "Official")]
        Official = 7,

        [Display(Name = "Admin")]
        Admin = 8,

        [Display(Name = "InfluencerVisitatore")]
        InfluencerVisitatore = 9

    }
}
