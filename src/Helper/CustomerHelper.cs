/*
 * Maps rows from an IDataReader into customer-related model objects, and rewrites their stored
 * relative image paths into web-reachable ones. Each Convert method reads one row by column name,
 * so the reader must already sit on a row whose result set has every column it names. The Load
 * methods run afterwards on already mapped objects and change them in place by putting
 * ClipHelper.WebPath in front of each path. Any non-blank value gets the prefix with no check, so
 * each object should go through them only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using recapweb.Extensions;
using recapweb.Models.DataBase;

namespace recapweb.Helper
{
    public class CustomerHelper
    {

        /// <summary>
        /// Builds a full Customer from the current row. A null failedLoginTime or lastLogin becomes
        /// the current local time instead of null, while a null dateDeleted stays null. The
        /// description column is URL-decoded, so a stored "a%20b+c" reads as "a b c". The
        /// registrationId column fills activationCode.
        /// </summary>
        public static Customer ConvertFrom(IDataReader reader)
        {
            return new Customer()
            {
                account = reader.GetNullableString("account"),
                customerId = reader.GetUlong("customerId"),
                failedLogin = reader.IsDBNull(reader.GetOrdinal("failedLoginTime")) ? DateTime.Now : Convert.ToDateTime(reader["failedLoginTime"]),
                failedLoginCount = reader.GetInt32("failedLoginCount"),
                dateDeleted = reader.IsDBNull(reader.GetOrdinal("dateDeleted")) ? null : Convert.ToDateTime(reader["dateDeleted"]),
                lastLogin = reader.IsDBNull(reader.GetOrdinal("lastLogin")) ? DateTime.Now : Convert.ToDateTime(reader["lastLogin"]),
                lastname = reader.GetNullableString("lastName"),
                name = reader.GetNullableString("name"),
                passowrd = reader.GetNullableString("password"),
                roleId = reader.GetUlong("roleId"),
                status = reader.GetInt32("status"),
                Description = HttpUtility.UrlDecode(reader.GetNullableString("description")),
                imageProfilo = reader.GetNullableString("imageProfilo"),
                activationCode = reader.GetNullableString("registrationId"),
                firstaccess = reader.GetInt32("firstaccess")
            };
        }

        /// <summary>
        /// A lighter mapping than ConvertFrom: it reads tokenDevice, skips the login, status and
        /// deletion columns, and returns description as stored, with no URL-decoding.
        /// </summary>
        public static CustomerBase ConvertBaseFrom(IDataReader reader)
        {
            return new CustomerBase()
            {
                account = reader.GetNullableString("account"),
                customerId = reader.GetUlong("customerId"),
                lastname = reader.GetNullableString("lastName"),
                name = reader.GetNullableString("name"),
                passowrd = reader.GetNullableString("password"),
                roleId = reader.GetUlong("roleId"),
                Description = reader.GetNullableString("description"),
                imageProfilo = reader.GetNullableString("imageProfilo"),
                tokenDevice = reader.GetNullableString("tokenDevice")
            };
        }

        /// <summary>
        /// Wraps the single customer in a one-element array, so both overloads share the same
        /// prefixing path.
        /// </summary>
        public static void LoadCustomerFile(IFileHelper fileHelper, Customer customer, string webPath)
        {
            LoadCustomerFile(fileHelper, new[] { customer }, webPath);
        }

        public static void LoadCustomerFile(IFileHelper fileHelper, IEnumerable<Customer> customers, string webPath)
        {
            // A null or empty sequence returns before any parallel work starts. A lazy sequence is
            // enumerated twice, once by Any and once by the loop.
            if (customers == null || customers.Any() == false)
                return;

            // Each iteration writes only to its own customer, so the iterations share no state. A
            // null element throws inside an AggregateException, and a customer listed twice gets
            // the prefix twice.
            Parallel.ForEach(customers, customer =>
            {
                if (string.IsNullOrWhiteSpace(customer.imageProfilo) == false)
                {
                    // For example, a stored "u1/p.jpg" becomes WebPath followed by "u1/p.jpg".
                    // Blank or whitespace-only values are left as they are.
                    customer.imageProfilo = $"{ClipHelper.WebPath}{customer.imageProfilo}";
                }
            });
        }


        /// <summary>
        /// Maps one favourite link; the recapId column is stored in clipId.
        /// </summary>
        public static CustomerPreferiti ConvertCustomerPreferitiFrom(IDataReader reader)
        {
            return new CustomerPreferiti()
            {
                customerId = reader.GetUlong("customerId"),
                clipId = reader.GetUlong("recapId")
            };
        }

        /// <summary>
        /// Uses the same column mapping as ConvertFrom, minus firstaccess and registrationId, and
        /// keeps description undecoded.
        /// </summary>
        public static CustomerInfoFollowed ConvertFromCustomerFollowed(IDataReader reader)
        {
            return new CustomerInfoFollowed()
            {
                account = reader.GetNullableString("account"),
                customerId = reader.GetUlong("customerId"),
                failedLogin = reader.IsDBNull(reader.GetOrdinal("failedLoginTime")) ? DateTime.Now : Convert.ToDateTime(reader["failedLoginTime"]),
                failedLoginCount = reader.GetInt32("failedLoginCount"),
                dateDeleted = reader.IsDBNull(reader.GetOrdinal("dateDeleted")) ? null : Convert.ToDateTime(reader["dateDeleted"]),
                lastLogin = reader.IsDBNull(reader.GetOrdinal("lastLogin")) ? DateTime.Now : Convert.ToDateTime(reader["lastLogin"]),
                lastname = reader.GetNullableString("lastName"),
                name = reader.GetNullableString("name"),
                passowrd = reader.GetNullableString("password"),
                roleId = reader.GetUlong("roleId"),
                status = reader.GetInt32("status"),
                Description = reader.GetNullableString("description"),
                imageProfilo = reader.GetNullableString("imageProfilo"),
            };
        }

        /// <summary>
        /// Mirrors ConvertFromCustomerFollowed but URL-decodes description. Recaps and RecapsLive
        /// are not read from this row, and they must be non-null before LoadCustomerFollowedFile
        /// runs, since Parallel.ForEach rejects a null source.
        /// </summary>
        public static CustomerInfoClipsFollowed ConvertFromCustomerInfoClipsFollowed(IDataReader reader)
        {
            return new CustomerInfoClipsFollowed()
            {
                account = reader.GetNullableString("account"),
                customerId = reader.GetUlong("customerId"),
                failedLogin = reader.IsDBNull(reader.GetOrdinal("failedLoginTime")) ? DateTime.Now : Convert.ToDateTime(reader["failedLoginTime"]),
                failedLoginCount = reader.GetInt32("failedLoginCount"),
                dateDeleted = reader.IsDBNull(reader.GetOrdinal("dateDeleted")) ? null : Convert.ToDateTime(reader["dateDeleted"]),
                lastLogin = reader.IsDBNull(reader.GetOrdinal("lastLogin")) ? DateTime.Now : Convert.ToDateTime(reader["lastLogin"]),
                lastname = reader.GetNullableString("lastName"),
                name = reader.GetNullableString("name"),
                passowrd = reader.GetNullableString("password"),
                roleId = reader.GetUlong("roleId"),
                status = reader.GetInt32("status"),
                Description = HttpUtility.UrlDecode(reader.GetNullableString("description")),
                imageProfilo = reader.GetNullableString("imageProfilo"),
            };
        }

        public static void LoadCustomerFollowedFile(IFileHelper fileHelper, CustomerInfoClipsFollowed customer, string webPath)
        {
            LoadCustomerFollowedFile(fileHelper, new[] { customer }, webPath);
        }

        public static void LoadCustomerFollowedFile(IFileHelper fileHelper, IEnumerable<CustomerInfoClipsFollowed> customers, string webPath)
        {
            if (customers == null || customers.Any() == false)
                return;

            Parallel.ForEach(customers, customer =>
            {
                if (string.IsNullOrWhiteSpace(customer.imageProfilo) == false)
                {
                    customer.imageProfilo = $"{ClipHelper.WebPath}{customer.imageProfilo}";
                }

                // Covers are checked with IsNullOrEmpty, not IsNullOrWhiteSpace, so a
                // whitespace-only cover still gets the prefix. These inner loops run nested inside
                // the outer parallel loop, and each iteration touches only its own recap.
                Parallel.ForEach(customer.Recaps, recap =>
                {
                    if (string.IsNullOrEmpty(recap.recapCover) == false)
                    {
                        recap.recapCover = $"{ClipHelper.WebPath}{recap.recapCover}";
                    }
                });

                Parallel.ForEach(customer.RecapsLive, recapLive =>
                {
                    if (string.IsNullOrEmpty(recapLive.recapCover) == false)
                    {
                        recapLive.recapCover = $"{ClipHelper.WebPath}{recapLive.recapCover}";
                    }
                });
            });
        }


        /// <summary>
        /// phoneType is read as a single char.
        /// </summary>
        public static CustomerPhone ConvertToCustomerPhoneFrom(IDataReader reader)
        {
            return new CustomerPhone()
            {
                phoneId = reader.GetUlong("phoneId"),
                phoneType = reader.GetChar("phoneType"),
                phoneNumber = reader.GetNullableString("phoneNumber")
            };
        }

        /// <summary>
        /// The address comes from the mailAddress column.
        /// </summary>
        public static CustomerMail ConvertToCustomerMailFrom(IDataReader reader)
        {
            return new CustomerMail()
            {
                mailId = reader.GetUlong("mailId"),
                mail = reader.GetNullableString("mailAddress")
            };
        }

    }
}
