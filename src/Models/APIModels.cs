/*
 * Two data classes, each pairing an unsigned id with a nullable image string, set after
 * parameterless construction.
 */
namespace recapweb.Models
{
    public class inUploadCover
    {
        public uint recapId { get; set; }
        /// <summary>
        /// Stays null unless a caller sets it.
        /// </summary>
        public string? imgString64Base { get; set; }
        public inUploadCover() { }
    }
    public class inImageProfilo
    {
        public uint customerId { get; set; }
        public string? imgString64Base { get; set; }
        public inImageProfilo() { }
    }
}
