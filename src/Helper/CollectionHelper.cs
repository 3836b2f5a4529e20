/*
 * Turns collection rows from a data reader into Collection objects and prefixes their cover paths
 * in place with ClipHelper.WebPath. It also offers a thin wrapper over the reader's nullable ulong
 * extension.
 */
using recapweb.Extensions;
using recapweb.Models.DataBase;
using System.Data;
using System.Web;
using recapweb.Interfaces;

namespace recapweb.Helper
{
    public static class CollectionHelper
    {

        /// <summary>
        /// Title and Cover use GetString rather than a nullable read. Only the title is
        /// URL-decoded.
        /// </summary>
        public static Collection ConvertFrom(IDataReader reader)
        {
            return new Collection()
            {
                Id = reader.GetUlong("collectionId"),
                Title = HttpUtility.UrlDecode(reader.GetString("collectionTitle")),
                Cover = reader.GetString("collectionCover"),
                CustomerId = reader.GetUlong("collectionCustomerId"),
                Date = reader.GetDateTime("collectionDate"),
                Zorder = reader.GetUlong("collectionZorder"),
            };
        }

        public static void LoadCollectionFile(IFileHelper fileHelper, Collection collection, string webPath)
        {
            LoadCollectionFile(fileHelper, [collection], webPath);
        }

        /// <summary>
        /// Each non-empty Cover is prefixed in place with ClipHelper.WebPath. A null or empty cover
        /// is left as it is, and so is a null or empty sequence.
        /// </summary>
        public static void LoadCollectionFile(IFileHelper fileHelper, IEnumerable<Collection> collections, string webPath)
        {
            if (collections != null && collections.Any())
            {
                Parallel.ForEach(collections, e =>
                {
                    if (!String.IsNullOrEmpty(e.Cover))
                    {
                        e.Cover = ClipHelper.WebPath + e.Cover;
                    }
                });
            }
        }

        public static ulong? GetNullableUlong(IDataReader rd, string colName)
        {
            return rd.GetNullableUlong(colName);
        }
    }
}
