/*
 * Hashtag list built on EntityList<Hashtag>, adding no members of its own.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class HashtagList : EntityList<Hashtag>
    {
    }
}
