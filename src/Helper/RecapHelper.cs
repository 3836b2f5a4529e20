/*
 * Maps database reader rows to Recap and RecapInfoClips objects, and prefixes cover paths with the
 * shared web path. The converters read columns by name and URL-decode the title and description.
 * LoadRecapFile rewrites recapCover in place on recaps that are already built, so calling it twice
 * on the same object adds the prefix twice.
 */
using recapweb.Extensions;
using recapweb.Models.DataBase;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace recapweb.Helper
{
    public static class RecapHelper
    {

        /// <summary>
        /// Maps the reader's current row without calling Read, so the caller must first position
        /// the reader on a row. The title and description go through UrlDecode, so a stored
        /// 'Summer+Recap%21' becomes 'Summer Recap!'. recapCover is kept as stored.
        /// </summary>
        static public Recap ConvertFrom(IDataReader reader)
        {
            return new Recap()
            {
                customerId = reader.GetUlong("customerId"),
                recapId = reader.GetUlong("recapId"),
                recapDescription = HttpUtility.UrlDecode(reader.GetNullableString("recapDescription")),
                dateCreation = reader.GetNullableDateTime("dateCreation"),
                liveStartDate = reader.GetNullableDateTime("liveStartDate"),
                categoryId = reader.GetUlong("categoryId"),
                recapType = reader.GetInt32("recapType"),
                ranking = reader.GetDouble("ranking"),
                recapTitle = HttpUtility.UrlDecode(reader.GetNullableString("recapTitle")),
                recapCover = reader.GetNullableString("recapCover"),
                clipCount = reader.GetInt32("clipCount"),
                liveEndDate = reader.GetNullableDateTime("liveEndDate"),
                isAddClipOnTop = reader.GetNullableBoolean("isAddClipOnTop"),
                isSortByMostRecent = reader.GetNullableBoolean("isSortByMostRecent"),

            };
        }

        /// <summary>
        /// Same mapping as ConvertFrom, but it does not read isAddClipOnTop or isSortByMostRecent,
        /// so a query feeding it need not select those columns.
        /// </summary>
        static public RecapInfoClips ConvertFromRecapInfo(IDataReader reader)
        {
            return new RecapInfoClips()
            {
                customerId = reader.GetUlong("customerId"),
                recapId = reader.GetUlong("recapId"),
                recapDescription = HttpUtility.UrlDecode(reader.GetNullableString("recapDescription")),
                dateCreation = reader.GetNullableDateTime("dateCreation"),
                liveStartDate = reader.GetNullableDateTime("liveStartDate"),
                liveEndDate = reader.GetNullableDateTime("liveEndDate"),
                categoryId = reader.GetUlong("categoryId"),
                recapType = reader.GetInt32("recapType"),
                ranking = reader.GetDouble("ranking"),
                recapTitle = HttpUtility.UrlDecode(reader.GetNullableString("recapTitle")),
                recapCover = reader.GetNullableString("recapCover"),
                clipCount = reader.GetInt32("clipCount"),

            };

        }

        /// <summary>
        /// Wraps the single recap in a one-element array so it goes through the batch prefixing
        /// path.
        /// </summary>
        static public void LoadRecapFile(IFileHelper fileHelper, Recap recap, string webPath)
        {
            LoadRecapFile(fileHelper, new Recap[] { recap }, webPath);
        }

        static public void LoadRecapFile(IFileHelper fileHelper, IEnumerable<Recap> recaps, string webPath)
        {
            if (recaps == null || !recaps.Any())
            {
                return;
            }

            // Each iteration touches only its own recap. A cover 'a.jpg' becomes
            // ClipHelper.WebPath followed by 'a.jpg', while null or empty covers are left
            // unchanged.
            Parallel.ForEach(recaps, recap =>
            {
                if (!string.IsNullOrEmpty(recap.recapCover))
                {
                    recap.recapCover = ClipHelper.WebPath + recap.recapCover;
                }

            }); // Close Parallel.ForEach
        }

        /// <summary>
        /// Static forwarder to the reader extension method of the same name.
        /// </summary>
        static public ulong? GetNullableUlong(IDataReader rd, string colName)
        {
            return rd.GetNullableUlong(colName);
        }


    } // Close class
}
