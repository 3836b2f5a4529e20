/*
 * Maps the current IDataReader row into a CustomerRole, reading roleId and roleDescription by
 * column name.
 */
using System.Data;
using recapweb.Extensions;
using recapweb.Models.DataBase;

namespace recapweb.Helper
{
    public class CustomerRoleHelper
    {

        public static CustomerRole ConvertFrom(IDataReader reader)
        {
            return new CustomerRole()
            {
                roleId = reader.GetUlong("roleId"),
                roleDescription = reader.GetNullableString("roleDescription"),
            };
        }
    }
}
