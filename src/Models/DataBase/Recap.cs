/*
 * A recap's data: owner, type, category, ranking, title, cover, clip count and live start and end
 * dates.
 */
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public class Recap
    {
        public ulong recapId { get; set; }
        public ulong customerId { get; set; }
        public int recapType { get; set; }
        public string? recapDescription { get; set; }
        public Nullable<DateTime> dateCreation { get; set; }
        public ulong categoryId { get; set; }
        public double ranking { get; set; }
        public Nullable<DateTime> liveStartDate { get; set; }
        public bool isChangeble { get; set; }
        
        public string recapTitle { get; set; }

        public string? recapCover { get; set; }

        public int clipCount { get; set; }

        public Nullable<DateTime> liveEndDate { get; set; }

        /// <summary>
        /// Optional clip collection; it may be null.
        /// </summary>
        public ClipList? clips_ { get; set; }

        /// <summary>
        /// The two ordering flags are nullable bools, so "not set" is kept apart from false.
        /// </summary>
        public Nullable<bool> isAddClipOnTop { get; set; }

        public Nullable<bool> isSortByMostRecent { get; set; }
    }
}
