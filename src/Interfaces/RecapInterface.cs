/*
 * Request and response models for recap operations. inCreationalRecap derives from
 * inUpdatingRecap, which derives from inBaseRecap, so a creation request also carries a recapId.
 * CustomerRecapsExclude bundles the filters for a recap listing.
 */
using recapweb.Models;

namespace recapweb.Interfaces
{
    public class inCreationalRecap : inUpdatingRecap
    {
        public ulong customerId { get; set; }
        public bool isChangeble { get; set; }
        /// <summary>
        /// These redeclare and hide the properties of inUpdatingRecap that have the same names.
        /// Code typed as inUpdatingRecap reads the base copies, which hold separate values.
        /// </summary>
        public bool? isAddClipOnTop { get; set; }
        public bool? isSortByMostRecent { get; set; }
    }

    public class outCreationalRecap : Response
    {
        public ulong recapId { get; set; }

    }
    public class inBaseRecap
    {
        public int recapType { get; set; }
        public string recapDescription { get; set; }
        public string recapTitle { get; set; }
        public ulong categoryId { get; set; }
        public DateTime? liveStartDate { get; set; }
    }
    public class inUpdatingRecap : inBaseRecap
    {
        public ulong recapId { get; set; }
        public bool? isAddClipOnTop { get; set; }
        public bool? isSortByMostRecent { get; set; }
    }
    public class inSubcribeRecap
    {
        public ulong customerId { get; set; }
        public ulong recapId { get; set; }
    }
    public class inCloseJaldeTro
    {
        public ulong recapId { get; set; }
    }

    public class inNotifyJaldeTro
    {
        public ulong recapId { get; set; }
        public string? message { get; set; }

        public string? title { get; set; }

        public ulong? clipId { get; set; }
        public bool isSendLive { get; set; }
        
        /// <summary>
        /// Nullable, so a missing value can be told apart from false.
        /// </summary>
        public bool? isSendAll { get; set; } 
    }
    public class CustomerRecapsExclude
    {

        /// <summary>
        /// The list reference is stored as given, so later changes to the caller's list show
        /// through.
        /// </summary>
        public CustomerRecapsExclude(
    ulong? customerId,
    ulong? categoryId,
    List<ulong> recapIdsExclude,
    bool officialChannels)
        {
            this.customerId = customerId;
            this.categoryId = categoryId;
            this.recapIdsExclude = recapIdsExclude;
            this.officialChannels = officialChannels;
        }

        public ulong? customerId { get; set; }
        public ulong? categoryId { get; set; }
        public List<ulong> recapIdsExclude { get; set; }
        public bool officialChannels { get; set; }
    }

}
