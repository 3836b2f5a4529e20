/*
 * Recap list built on EntityList<Recap>.
 */
namespace recapweb.Models.DataBase
{
    public class RecapList : EntityList<Recap>
    {
    }
}
