/*
 * Adds nothing to HashtagCustomerInfo.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class RecapHashtag : HashtagCustomerInfo
    {
    }
}
