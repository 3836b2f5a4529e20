/*
 * A sport category with its id and description, and a factory that builds one from a data reader
 * row.
 */
using recapweb.Extensions;
using System.ComponentModel.DataAnnotations;

namespace recapweb.Models.DataBase
{
    public class SportCategories
    {
        /// <summary>
        /// Marks categoryId as the entity key.
        /// </summary>
        [Key]
        public ulong categoryId { get; set; }
        public string categoryDescription { get; set; }


        /// <summary>
        /// Reads the "categoryId" and "categoryDescription" columns by name from the reader's
        /// current row, so Read must have returned true first.
        /// </summary>
        public static SportCategories ConvertFrom(System.Data.IDataReader reader)
        {
            return new SportCategories()
            {
                categoryId = reader.GetUlong("categoryId"),
                categoryDescription = reader.GetNullableString("categoryDescription")
            };
        }
    }
}
