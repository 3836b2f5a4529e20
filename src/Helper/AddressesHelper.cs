/*
 * Builds an Addresses object from the reader's current row. Database column names such as
 * streetAddress and zipCode map onto differently named fields, and every text column goes through
 * the nullable string read.
 */
using recapweb.Extensions;
using recapweb.Models.DataBase;
using System.Data;
using recapweb.Interfaces;

namespace recapweb.Helper
{
    public static class AddressesHelper
    {
        /// <summary>
        /// The reader must already be on a row. Convert.ToUInt64 accepts whichever numeric type the
        /// provider returns for addressId, signed or unsigned.
        /// </summary>
        public static Addresses ConvertFrom(IDataReader reader)
        {
            return new Addresses()
            {
                addressId = Convert.ToUInt64(reader["addressId"]),
                street = reader.GetNullableString("streetAddress"),
                city = reader.GetNullableString("city"),
                province = reader.GetNullableString("province"),
                zip = reader.GetNullableString("zipCode"),
                country = reader.GetNullableString("country")
            };
        }
    }
}
