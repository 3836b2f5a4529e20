/*
 * Data shapes for clips. Clip carries one clip row; ClipList wraps a list of them and ClipInfo a
 * single one, each with a ServiceStatus.
 */
namespace recapweb.Models.DataBase
{
    /// <summary>
    /// One clip row of a recap, as mapped by ClipHelper.
    /// </summary>
    public class Clip
    {
        public ulong customerId { get; set; }
        public ulong recapId { get; set; }
        public ulong clipCategory { get; set; }
        public string clipDescription { get; set; }
        public string clipFile { get; set; }
        public ulong clipId { get; set; }
        /// <summary>
        /// Null on the original clip; a copy holds the owner.
        /// </summary>
        public ulong? clipIdOwner { get; set; }
        public string clipPreviewImg { get; set; }
        public ulong clipReferrer { get; set; }
        public string clipTitle { get; set; }
        public int clipType { get; set; }
        public DateTime creationTime { get; set; }
        public int status { get; set; }
        public DateTime uploadTime { get; set; }
        public string team1 { get; set; }
        public string team2 { get; set; }
        public string logoTeam1 { get; set; }
        public string logoTeam2 { get; set; }
        public string eventName { get; set; }
        public string logoEvent { get; set; }
        public string score { get; set; }
        public string minutesOfTheMatch { get; set; }
        /// <summary>
        /// The nullable members, including duration through bitRate and customerIdOwner, can hold
        /// no value. The int and ulong members always hold a number, 0 when unset.
        /// </summary>
        public double? duration { get; set; }
        public double? resolution { get; set; }
        public double? frameRate { get; set; }
        public double? bitRate { get; set; }
        public string device { get; set; }
        public string geoLocation { get; set; }
        public bool isRecapMain { get; set; }
        /// <summary>
        /// Position of the clip in its recap. RecapEngine.SetClipOrder writes it through
        /// ClipEngine.SortClips from the client's clip id to position map.
        /// </summary>
        public ulong zOrder { get; set; }
        public string clipTeam { get; set; }
        public string clipTag { get; set; }
        public int clipLike { get; set; }
        public int clipClone { get; set; }
        public int clipShow { get; set; }
        public string clipBanner { get; set; }
        public string clipBannerLink { get; set; }
        public ulong? customerIdOwner { get; set; }
    }

    /// <summary>
    /// Gets ss and entities from EntityList, both created non-null, and adds nothing of its own.
    /// </summary>
    public class ClipList : EntityList<Clip>
    {
    }

    /// <summary>
    /// ConstructModel is not overridden, so Model stays null until the caller sets it.
    /// </summary>
    public class ClipInfo : ModelInfo<Clip>
    {
    }
}
