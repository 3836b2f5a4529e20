using recapweb.Models;

namespace recapweb.Interfaces
{
    public class CollectionBase
    {
        public ulong Id { get; set; }
        public string Cover { get; set; }
    }

    /// <summary>
    /// Body of collection create and update.
    /// </summary>
    public class CollectionInsUpd : CollectionBase
    {
        public ulong CustomerId { get; set; }
        public List<ulong> RecapIds { get; set; } = new List<ulong>();
        public string Title { get; set; }
    }

    public class CollectionDelete
    {
        public ulong CustomerId { get; set; }
        public ulong CollectionId { get; set; }
    }

    public class CollectionAddDeleteRecap
    {
        public ulong CustomerId { get; set; }
        public ulong CollectionId { get; set; }
        public ulong RecapId { get; set; }
    }

    /// <summary>
    /// Sort position of a collection.
    /// </summary>
    public class CollectionSort
    {
        public ulong collectionId { get; set; }
        public int zOrder { get; set; }
    }

    /// <summary>
    /// New order of the collections of one customer.
    /// </summary>
    public class inCollectionSort
    {
        public ulong customerId { get; set; }
        public List<CollectionSort> collectionSort { get; set; }
    }

    /// <summary>
    /// Answer of copyclip: owner id returned by CopyClip2.
    /// </summary>
    public class outCopyClip : Response
    {
        public ulong ownerId { get; set; }
    }
}
