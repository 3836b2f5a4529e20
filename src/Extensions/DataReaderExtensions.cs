/*
 * Extension methods over IDataReader that find a column by name with GetOrdinal and then read it
 * with the reader's typed getter. Each GetNullable* method tests IsDBNull by name first. On a null
 * it answers null; otherwise it calls the matching non-null getter, so the column is looked up
 * twice.
 */
using System.Data;

namespace recapweb.Extensions
{
    /// <summary>
    /// Reads a column by name (GetOrdinal fails when it is absent). The GetNullable* methods give
    /// null on DBNull; the others throw on DBNull.
    /// </summary>
    public static class DataReaderExtensions
    {
        public static bool IsDBNull(this IDataReader reader, string column) => reader.IsDBNull(reader.GetOrdinal(column));

        /// <summary>
        /// Reads through GetValue and Convert.ToUInt64 instead of a typed getter. A column stored
        /// as another integer type still reads, while a negative value makes Convert throw
        /// OverflowException.
        /// </summary>
        public static ulong GetUlong(this IDataReader reader, string column) => Convert.ToUInt64(reader.GetValue(reader.GetOrdinal(column)));

        /// <summary>
        /// The typed getters depend on the provider's column type: asking GetInt32 for a column of
        /// another type can throw, unlike GetUlong's conversion.
        /// </summary>
        public static int GetInt32(this IDataReader reader, string column) => reader.GetInt32(reader.GetOrdinal(column));

        public static double GetDouble(this IDataReader reader, string column) => reader.GetDouble(reader.GetOrdinal(column));

        public static bool GetBoolean(this IDataReader reader, string column) => reader.GetBoolean(reader.GetOrdinal(column));

        public static DateTime GetDateTime(this IDataReader reader, string column) => reader.GetDateTime(reader.GetOrdinal(column));

        public static string GetString(this IDataReader reader, string column) => reader.GetString(reader.GetOrdinal(column));

        public static char GetChar(this IDataReader reader, string column) => reader.GetChar(reader.GetOrdinal(column));

        /// <summary>
        /// The ternary's branches are ulong and null, so the result is ulong?; a DBNull never
        /// reaches GetUlong.
        /// </summary>
        public static ulong? GetNullableUlong(this IDataReader reader, string column) => reader.IsDBNull(column) ? null : reader.GetUlong(column);

        public static string GetNullableString(this IDataReader reader, string column) => reader.IsDBNull(column) ? null : reader.GetString(column);

        public static DateTime? GetNullableDateTime(this IDataReader reader, string column) => reader.IsDBNull(column) ? null : reader.GetDateTime(column);

        public static bool? GetNullableBoolean(this IDataReader reader, string column) => reader.IsDBNull(column) ? null : reader.GetBoolean(column);

        public static double? GetNullableDouble(this IDataReader reader, string column) => reader.IsDBNull(column) ? null : reader.GetDouble(column);
    }
}
