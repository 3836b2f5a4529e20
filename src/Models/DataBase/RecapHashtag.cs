using recapweb.Interfaces;
using static recapweb.Utility.DBUtility;

namespace recapweb.Models.DataBase
{
    /// <summary>
    /// Adds no members to HashtagCustomerInfo.
    /// </summary>
    public class RecapHashtag : HashtagCustomerInfo
    {
    }
}
