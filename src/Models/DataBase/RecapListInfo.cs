/*
 * List of recaps with clips, built on EntityList.
 */
namespace recapweb.Models.DataBase
{
    public class RecapListInfo : EntityList<RecapInfoClips>
    {
    }
}
