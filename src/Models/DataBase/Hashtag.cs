/*
 * Adds nothing to inUpdatingHashtag.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class Hashtag : inUpdatingHashtag
    {
    }
}
