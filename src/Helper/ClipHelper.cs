/*
 * Turns clip rows from a data reader into Clip objects and can prefix their relative media paths
 * with the shared WebPath URL. LoadClipFile then rewrites the media fields of clips in place with
 * values returned by an IFileHelper. ConvertFrom reads the full descriptive column set.
 * ConvertFromWithStatistics reads the same core columns plus like, clone and show counters,
 * without team and tag. FirstRecapMain reorders a sequence so that clips flagged as recap main
 * come first.
 */
using recapweb.Extensions;
using recapweb.Models.DataBase;
using System.Data;
using System.Web;
using recapweb.Interfaces;

namespace recapweb.Helper
{
    public static class ClipHelper
    {
        /// <summary>
        /// The reader must be positioned on a row that exposes every column named below, with
        /// zorder in lower case. Title, description, team and tag text are URL-decoded, so '+'
        /// becomes a space and percent escapes are expanded.
        /// </summary>
        public static Clip ConvertFrom(IDataReader reader, bool addFullPath, string webPath)
        {
            var clip = new Clip()
            {
                customerId = reader.GetUlong("customerId"),
                recapId = reader.GetUlong("recapId"),
                clipCategory = reader.GetUlong("clipCategory"),
                clipDescription = HttpUtility.UrlDecode(reader.GetNullableString("clipDescription")),
                clipFile = reader.GetNullableString("clipFile"),
                clipId = reader.GetUlong("clipId"),
                clipIdOwner = reader.GetNullableUlong("clipIdOwner"),
                clipPreviewImg = reader.GetNullableString("clipPreviewImg"),
                clipReferrer = reader.GetUlong("clipReferrer"),
                clipTitle = HttpUtility.UrlDecode(reader.GetNullableString("clipTitle")),
                clipType = reader.GetInt32("clipType"),
                creationTime = reader.GetDateTime("creationTime"),
                status = reader.GetInt32("status"),
                uploadTime = reader.GetDateTime("uploadTime"),
                team1 = reader.GetNullableString("team1"),
                team2 = reader.GetNullableString("team2"),
                logoTeam1 = reader.GetNullableString("logoTeam1"),
                logoTeam2 = reader.GetNullableString("logoTeam2"),
                eventName = reader.GetNullableString("eventName"),
                logoEvent = reader.GetNullableString("logoEvent"),
                score = reader.GetNullableString("score"),
                minutesOfTheMatch = reader.GetNullableString("minutesOfTheMatch"),
                duration = reader.GetNullableDouble("duration"),
                resolution = reader.GetNullableDouble("resolution"),
                frameRate = reader.GetNullableDouble("frameRate"),
                bitRate = reader.GetNullableDouble("bitRate"),
                device = reader.GetNullableString("device"),
                geoLocation = reader.GetNullableString("geoLocation"),
                isRecapMain = reader.GetBoolean("isRecapMain"),
                zOrder = reader.GetUlong("zorder"),
                clipTeam = HttpUtility.UrlDecode(reader.GetNullableString("clipTeam")),
                clipTag = HttpUtility.UrlDecode(reader.GetNullableString("clipTag")),
            };

            // Only non-null paths get the prefix, so a missing file or logo stays null instead of
            // becoming the bare base URL. For example, clipFile "a/b.mp4" becomes WebPath followed
            // by "a/b.mp4". An empty string is still prefixed.
            if (addFullPath)
            {
                if (clip.clipFile != null)
                {
                    clip.clipFile = WebPath + clip.clipFile;
                }

                if (clip.clipPreviewImg != null)
                {
                    clip.clipPreviewImg = WebPath + clip.clipPreviewImg;
                }

                if (clip.logoEvent != null)
                {
                    clip.logoEvent = WebPath + clip.logoEvent;
                }

                if (clip.logoTeam1 != null)
                {
                    clip.logoTeam1 = WebPath + clip.logoTeam1;
                }

                if (clip.logoTeam2 != null)
                {
                    clip.logoTeam2 = WebPath + clip.logoTeam2;
                }
            }
            return clip;
        }

        /// <summary>
        /// Maps the same core columns as ConvertFrom, minus clipTeam and clipTag. The three counter
        /// columns may be NULL, and each NULL is read as 0.
        /// </summary>
        public static Clip ConvertFromWithStatistics(IDataReader reader, bool addFullPath, string webPath)
        {
            var clip = new Clip()
            {
                customerId = reader.GetUlong("customerId"),
                recapId = reader.GetUlong("recapId"),
                clipCategory = reader.GetUlong("clipCategory"),
                clipDescription = HttpUtility.UrlDecode(reader.GetNullableString("clipDescription")),
                clipFile = reader.GetNullableString("clipFile"),
                clipId = reader.GetUlong("clipId"),
                clipIdOwner = reader.GetNullableUlong("clipIdOwner"),
                clipPreviewImg = reader.GetNullableString("clipPreviewImg"),
                clipReferrer = reader.GetUlong("clipReferrer"),
                clipTitle = HttpUtility.UrlDecode(reader.GetNullableString("clipTitle")),
                clipType = reader.GetInt32("clipType"),
                creationTime = reader.GetDateTime("creationTime"),
                status = reader.GetInt32("status"),
                uploadTime = reader.GetDateTime("uploadTime"),
                team1 = reader.GetNullableString("team1"),
                team2 = reader.GetNullableString("team2"),
                logoTeam1 = reader.GetNullableString("logoTeam1"),
                logoTeam2 = reader.GetNullableString("logoTeam2"),
                eventName = reader.GetNullableString("eventName"),
                logoEvent = reader.GetNullableString("logoEvent"),
                score = reader.GetNullableString("score"),
                minutesOfTheMatch = reader.GetNullableString("minutesOfTheMatch"),
                duration = reader.GetNullableDouble("duration"),
                resolution = reader.GetNullableDouble("resolution"),
                frameRate = reader.GetNullableDouble("frameRate"),
                bitRate = reader.GetNullableDouble("bitRate"),
                device = reader.GetNullableString("device"),
                geoLocation = reader.GetNullableString("geoLocation"),
                isRecapMain = reader.GetBoolean("isRecapMain"),
                zOrder = reader.GetUlong("zorder"),
                clipLike = reader.IsDBNull("clipLike") ? 0 : reader.GetInt32("clipLike"),
                clipClone = reader.IsDBNull("clipClone") ? 0 : reader.GetInt32("clipClone"),
                clipShow = reader.IsDBNull("clipShow") ? 0 : reader.GetInt32("clipShow"),
            };

            // Unlike ConvertFrom, only the clip file and preview image get the prefix here. Team
            // and event logos are left exactly as read.
            if (addFullPath)
            {
                if (clip.clipFile != null)
                {
                    clip.clipFile = WebPath + clip.clipFile;
                }

                if (clip.clipPreviewImg != null)
                {
                    clip.clipPreviewImg = WebPath + clip.clipPreviewImg;
                }
            }
            return clip;
        }

        /// <summary>
        /// Base URL placed before stored relative paths. It ends with a slash, so a stored path
        /// that begins with one would produce a double slash.
        /// </summary>
        public static readonly string WebPath = "https://media.example/recapweb/";
        /// <summary>
        /// Wraps the single clip in a one-element collection so it takes the same path as the batch
        /// overload.
        /// </summary>
        public static void LoadClipFile(IFileHelper fileHelper, Clip clip)
        {
            LoadClipFile(fileHelper, [clip]);
        }

        /// <summary>
        /// clipFile is replaced with the helper's video result. The preview image and the three
        /// logos are replaced with its image result. Each field has its own Parallel.ForEach pass,
        /// and the passes run one after another. Within a pass the clips are handled concurrently,
        /// so fileHelper is called from several threads at once.
        /// </summary>
        public static void LoadClipFile(IFileHelper fileHelper, IEnumerable<Clip> clips)
        {
            // Null or empty input returns at once. Otherwise the sequence is enumerated once for
            // Any and once for each of the five passes.
            if (clips == null || !clips.Any()) return;
            Parallel.ForEach(clips, e =>
            {
                // Values that are only whitespace are skipped, as well as null and empty ones.
                if (!string.IsNullOrWhiteSpace(e.clipFile))
                {
                    e.clipFile = fileHelper.GetVideo64BaseFromPartialPath(e.clipFile);
                }
            });

            Parallel.ForEach(clips, e =>
            {
                if (!string.IsNullOrWhiteSpace(e.clipPreviewImg))
                {
                    e.clipPreviewImg = fileHelper.GetImage64BaseFromPartialPath(e.clipPreviewImg);
                }
            });

            Parallel.ForEach(clips, e =>
            {
                if (!string.IsNullOrWhiteSpace(e.logoTeam1))
                {
                    e.logoTeam1 = fileHelper.GetImage64BaseFromPartialPath(e.logoTeam1);
                }
            });
            Parallel.ForEach(clips, e =>
            {
                if (!string.IsNullOrWhiteSpace(e.logoTeam2))
                {
                    e.logoTeam2 = fileHelper.GetImage64BaseFromPartialPath(e.logoTeam2);
                }
            });
            Parallel.ForEach(clips, e =>
            {
                if (!string.IsNullOrWhiteSpace(e.logoEvent))
                {
                    e.logoEvent = fileHelper.GetImage64BaseFromPartialPath(e.logoEvent);
                }
            });

        }

        /// <summary>
        /// OrderByDescending is a stable sort, so true clips come before false ones and equal flags
        /// keep their relative order. For example, [A(false), B(true), C(false)] becomes [B, A, C].
        /// A null input is returned as null. Otherwise the result is a new list.
        /// </summary>
        public static IEnumerable<Clip> FirstRecapMain(IEnumerable<Clip> clips )
        {
            if (clips != null)
            {
                return clips.OrderByDescending(c => c.isRecapMain).ToList();
            }
            return clips;
        }
    }
}
