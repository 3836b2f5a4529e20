/*
 * Folder names for stored media, kept as constants so code that saves files and code that reads
 * them back agree on where each kind of file lives.
 */
namespace recapweb.Models
{
    public static class CommonFolder
    {
        public const string RecapImgFolder = "RecapFileImg";
        public const string CustomerImgFolder = "CustomerFileImg";
        public const string RecapClipFolder = "RecapClipFile";
        public const string RecapClipLogoFolder = "RecapClipLogoFile";
        public const string BannerFolder = "BannerFile";
        public const string CollectionFileImg = "CollectionFileImg";
    }
}
