namespace recapweb.Models
{
    /// <summary>
    /// Filter for selecting recaps.
    /// </summary>
    public class RecapFilter
    {
        public ulong customerId { get; set; }
        public string recapDescription { get; set; }
        public ulong recapId { get; set; }
    }

    /// <summary>
    /// Position of a clip in a recap, as read by ClipEngine.OrderClip.
    /// </summary>
    public class ClipZorder
    {
        public ulong clipId { get; set; }
        public int zorder { get; set; }
    }
}
