/*
 * Data shapes for collections: Collection holds one collection with its recaps, and CollectionList
 * and CollectionInfo wrap list and single answers with a ServiceStatus.
 */
namespace recapweb.Models.DataBase
{
    /// <summary>
    /// A customer's collection of recaps, as mapped by CollectionHelper.
    /// </summary>
    public class Collection
    {
        public ulong Id { get; set; }
        public string Title { get; set; }
        public string Cover { get; set; }
        public ulong CustomerId { get; set; }
        public DateTime Date { get; set; }
        public ulong Zorder { get; set; }
        public List<Recap> Recaps { get; set; }
    }

    public class CollectionList : EntityList<Collection>
    {
    }

    public class CollectionInfo : ModelInfo<Collection>
    {
    }
}
