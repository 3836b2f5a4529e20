using System.Data;
using recapweb.Extensions;
using recapweb.Models.DataBase;

namespace recapweb.Helper
{
    public class HashtagHelper
    {
        /// <summary>
        /// Maps one hashtag row; only hashtagId and hashtagName are read, so queries that select
        /// just these two columns map too.
        /// </summary>
        public static Hashtag ConvertFrom(IDataReader reader)
        {
            return new Hashtag()
            {
                hashtagId = reader.GetUlong("hashtagId"),
                hashtagName = reader.GetNullableString("hashtagName"),
            };
        }

        /// <summary>
        /// Maps one hashtag row into a HashtagInfoClipsFollowed with empty clip and recap lists,
        /// which the caller fills afterwards.
        /// </summary>
        public static HashtagInfoClipsFollowed ConvertFromHashtagInfoClip(IDataReader reader)
        {
            return new HashtagInfoClipsFollowed()
            {
                hashtagId = reader.GetUlong("hashtagId"),
                hashtagName = reader.GetNullableString("hashtagName"),
            };
        }
    }
}
