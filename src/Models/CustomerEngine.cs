/*
 * Reads and writes customer accounts in MySQL: profile lookups and updates, registration with mail
 * confirmation, soft deletion, follow and sport-category subscriptions, clip likes, device tokens
 * and passwords. Each method builds parameterized SQL and runs it through the inherited
 * GetDataFor, ExecuteCommand and ExecuteScalar helpers. Rows are mapped with CustomerHelper and
 * similar converters, and CustomerHelper.LoadCustomerFile attaches file data to most Customer
 * results. Most methods catch exceptions, log them and report ResultCode.GenericException (or an
 * empty or false result) instead of throwing. Registration and device-token refresh group their
 * statements in a ConnectionStringManager transaction. The activity feeds gather data from the
 * RecapEngine, ClipEngine and HashtagEngine that this class creates in its constructor and
 * releases in OnDispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Web;
using MySql.Data.MySqlClient;
using recapweb.Common;
using recapweb.Extensions;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using static Google.Apis.Requests.RequestError;
using System.Security.Cryptography;
using recapweb.Controllers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using recapweb.Notifications;
using static Google.Apis.Auth.OAuth2.Responses.TokenResponse;
using Microsoft.AspNetCore.Hosting;

namespace recapweb.Models
{
    /// <summary>
    /// Every query runs through helpers inherited from RecapwebDBEngine. The three child engines
    /// are built from the same constructor arguments, so they share the connection string,
    /// connection manager, file helper and settings that this engine receives.
    /// </summary>
    public class CustomerEngine : RecapwebDBEngine
    {
        private ILoggerManager log;
        /// <summary>
        /// Child engines owned by this instance. The constructor creates them and OnDispose
        /// disposes them. They supply recap, clip and hashtag counts and lists for GetCustomerData,
        /// the activity feeds and the deletion notices.
        /// </summary>
        private RecapEngine recapEngine;
        private ClipEngine clipEngine;
        private HashtagEngine hashtagEngine;
        /// <summary>
        /// Passed with _configurationSettings.WebPath to CustomerHelper.LoadCustomerFile and
        /// LoadCustomerFollowedFile. Those calls fill in file data on returned Customer objects
        /// after the rows are read.
        /// </summary>
        private IFileHelper fileHelper;

        private readonly IPushNotifications _pushNotifications;
        /// <summary>
        /// Used by MailHelper.SendMail for the registration confirmation and for the deletion
        /// notices sent from UpdateStatusDeletedCustomer.
        /// </summary>
        private readonly SmtpSettings _smtpSettings;
        /// <summary>
        /// Supplies WebPath, the base of both the customer file paths and the confirmation URL.
        /// Also supplies DefaultStatus, which external registrations get at insert time and every
        /// customer gets in ConfirmRegistration.
        /// </summary>
        private readonly ConfigurationSettings _configurationSettings;
        protected IHostingEnvironment _hostingEnvironment;

        /// <summary>
        /// The logger and connection manager go to the base class and are kept here as well. The
        /// child engines are created last, so a failure while building one leaves the later ones
        /// null.
        /// </summary>
        public CustomerEngine(string connectionString, ILoggerManager logger, IConnectionStringManager connectionStringManager, IFileHelper fileHelper, IPushNotifications pushNotifications, SmtpSettings smtpSettings, ConfigurationSettings configurationSettings, IHostingEnvironment hostingEnvironment)
            : base(connectionString, logger, connectionStringManager)
        {
            log = logger;
            this.fileHelper = fileHelper;
            _smtpSettings = smtpSettings;
            _configurationSettings = configurationSettings;
            _pushNotifications = pushNotifications;
            recapEngine = new RecapEngine(connectionString, logger, connectionStringManager, fileHelper, pushNotifications, smtpSettings, configurationSettings, hostingEnvironment);
            clipEngine = new ClipEngine(connectionString, logger, connectionStringManager, fileHelper, pushNotifications, smtpSettings, configurationSettings, hostingEnvironment);
            hashtagEngine = new HashtagEngine(connectionString, logger, connectionStringManager, fileHelper, pushNotifications, smtpSettings, configurationSettings, hostingEnvironment);
        }

        /// <summary>
        /// Each child engine is null-checked before Dispose. This lets an instance whose
        /// constructor stopped partway still be disposed without a NullReferenceException.
        /// </summary>
        protected override void OnDispose()
        {
            if (recapEngine is not null)
            {
                recapEngine.Dispose();
            }
            if (clipEngine is not null)
            {
                clipEngine.Dispose();
            }
            if (hashtagEngine is not null)
            {
                hashtagEngine.Dispose();
            }
        }

        #region Methods
        /// <summary>
        /// Sets the firstaccess flag to 1 for one customer. Returns true only when ExecuteCommand
        /// reports ResultCode.Success. Any other result code, or an exception (which is logged),
        /// gives false.
        /// </summary>
        public bool UpdateFirstAccess(ulong customerId)
        {
            try
            {
                var sql = "UPDATE customer SET firstaccess = 1 WHERE customerId = @customerId";
                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                if (ExecuteCommand(sql, param.ToArray()) == ResultCode.Success)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateFirstAccess customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes the count and time exactly as the caller supplies them. The method neither reads
        /// nor increments the stored count. It has no try/catch, so database exceptions reach the
        /// caller instead of turning into GenericException.
        /// </summary>
        public ResultCode UpdateFailedLogin(ulong customerId, int failedLoginCount, DateTime? failedLogin)
        {
            var sql = "UPDATE customer SET failedLoginCount = @failedLoginCount, failedLoginTime = @failedLoginTime WHERE customerId = @customerId";
            var param = new List<MySqlParameter>();
            param.Add(new MySqlParameter("@failedLoginCount", failedLoginCount));
            param.Add(new MySqlParameter("@failedLoginTime", failedLogin));
            param.Add(new MySqlParameter("@customerId", customerId));

            return ExecuteCommand(sql, param.ToArray());
        }
        /// <summary>
        /// Returns the account column of the matching customer. An unknown id and a failed query
        /// both give an empty string, so the caller cannot tell these two cases apart from the
        /// return value.
        /// </summary>
        internal string GetCustomerAccount(ulong customerId)
        {
            var account = string.Empty;
            try
            {
                var query = $"SELECT account " +
                    $" FROM customer where customerId = @customerId";

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    if (reader.Read())
                    {
                        account = reader.GetString(0);
                    }

                    reader.Close();
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetCustomerAccount customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
            }

            return account;
        }

        /// <summary>
        /// Looks the customer up in two steps: first the mail address table gives a customerId,
        /// then the customer table gives the full row. The result starts as UserNotFound and
        /// becomes Success only when the second read finds a row. An exception turns it into
        /// GenericException.
        /// </summary>
        public Output<Customer> GetCustomerByMail(string mail)
        {
            var result = new Output<Customer>();
            try
            {
                log.InfoFormat("CustomerEngine::GetCustomerByMail user: {0}", mail);

                result.ResultCode = ResultCode.UserNotFound;

                var query = $" SELECT * FROM customermailaddress ";
                query += $"WHERE mailAddress = @account";

                // Stays 0 when no address row matches. The second query then finds a row only if a
                // customer with id 0 exists, so an unknown mail normally ends as UserNotFound.
                ulong customerId = 0;

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@account", mail));

                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    if (reader.Read())
                    {
                        // If several address rows match, the first row the reader yields is used;
                        // the query has no ORDER BY.
                        customerId = Convert.ToUInt64(reader["customerId"]);
                    }

                    reader.Close();
                }

                query = $" select * from customer where customerId = @customerId";

                using (var reader = GetDataFor(query,
                   new MySqlParameter("@customerId", customerId)))
                {
                    log.Info("CustomerEngine::GetCustomerByMail Esecuzione reader ");
                    if (reader.Read())
                    {
                        result.Data = CustomerHelper.ConvertFrom(reader);
                        result.ResultCode = ResultCode.Success;
                    }
                    log.Info("CustomerEngine::GetCustomerByMail Fine Esecuzione reader ");

                    reader.Close();
                }

                // File data is loaded only after a successful read, because result.Data is set
                // only in that case.
                if (result.ResultCode == ResultCode.Success)
                {
                    log.Info("CustomerEngine::GetCustomerByMail Esecuzione CustomerHelper.LoadCustomerFile ");
                    CustomerHelper.LoadCustomerFile(fileHelper, result.Data, _configurationSettings.WebPath);
                    log.Info("CustomerEngine::GetCustomerByMail Fine Esecuzione CustomerHelper.LoadCustomerFile ");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetCustomerByMail user: {0}, HR: {1}, Msg: {2}", mail, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Matches the account with TRIM on both sides, so leading or trailing spaces in the stored
        /// value or the argument are ignored. For example, "abc " finds a row stored as " abc". On
        /// a match the file data is loaded; otherwise the result stays UserNotFound.
        /// </summary>
        public Output<Customer> GetCustomer(string account)
        {
            var result = new Output<Customer>();
            try
            {
                log.InfoFormat("CustomerEngine::AuthenticateUser user: {0}", account);

                result.ResultCode = ResultCode.UserNotFound;

                var query = $" SELECT * FROM customer ";
                query += $"WHERE TRIM(account) = TRIM(@account)";

                using (var reader = GetDataFor(query,
                    new MySqlParameter("@account", account)))
                {
                    log.Info("Esecuzione reader ");
                    if (reader.Read())
                    {
                        result.Data = CustomerHelper.ConvertFrom(reader);
                        result.ResultCode = ResultCode.Success;
                    }
                    log.Info("Fine Esecuzione reader ");

                    reader.Close();
                }

                if (result.ResultCode == ResultCode.Success)
                {
                    log.Info("Esecuzione CustomerHelper.LoadCustomerFile ");
                    CustomerHelper.LoadCustomerFile(fileHelper, result.Data, _configurationSettings.WebPath);
                    log.Info("Fine Esecuzione CustomerHelper.LoadCustomerFile ");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetCustomer user: {0}, HR: {1}, Msg: {2}", account, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Reads one customer by primary key. UpdateStatusDeletedCustomer uses it to find the role
        /// that decides the deleted status. The result is UserNotFound when no row matches and
        /// GenericException on an exception.
        /// </summary>
        public Output<Customer> GetCustomer(ulong customerId)
        {
            var result = new Output<Customer>();
            try
            {
                log.InfoFormat("CustomerEngine::AuthenticateUser user: {0}", customerId);

                result.ResultCode = ResultCode.UserNotFound;

                var query = $" SELECT * FROM customer ";
                query += $"WHERE customerId = @customerId";

                using (var reader = GetDataFor(query,
                    new MySqlParameter("@customerId", customerId)))
                {
                    if (reader.Read())
                    {
                        result.Data = CustomerHelper.ConvertFrom(reader);
                        result.ResultCode = ResultCode.Success;
                    }

                    reader.Close();
                }

                CustomerHelper.LoadCustomerFile(fileHelper, result.Data, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::AuthenticateUser user: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Returns the first mailAddress row for the customer, or an empty string when there is
        /// none. The query has no ORDER BY, so with several addresses the returned one is whichever
        /// the reader yields first. It has no try/catch, so exceptions reach the caller.
        /// </summary>
        public string GetCustomerEmail(ulong customerId)
        {
            var result = string.Empty;

            var query = $" SELECT mailAddress FROM customermailaddress ";
            query += $"WHERE customerId = @customerId";

            using (var reader = GetDataFor(query,
                new MySqlParameter("@customerId", customerId)))
            {
                if (reader.Read())
                    result = reader.GetString(0);

                reader.Close();
            }

            return result;
        }
        /// <summary>
        /// Overwrites account, name, lastName, roleId and description by customerId. The password
        /// column is not in the SET list, so the stored password is unchanged. UpdateCustomerData
        /// calls this before it touches addresses, mails or phones.
        /// </summary>
        public ResultCode UpdateCustomer(CustomerBase customer)
        {
            try
            {
                log.InfoFormat("CustomerEngine::UpdateCustomer user: {0}", customer.customerId);

                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET ");
                sql.Append("account = @account, ");
                sql.Append("name = @name, ");
                sql.Append("lastName = @lastName, ");
                sql.Append("roleId = @roleId, ");
                sql.Append("description = @description");
                sql.Append(" WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@account", customer.account));
                param.Add(new MySqlParameter("@password", Utilities.GetB64HashString(customer.passowrd)));
                param.Add(new MySqlParameter("@name", customer.name));
                param.Add(new MySqlParameter("@lastName", customer.lastname));
                param.Add(new MySqlParameter("@roleId", customer.roleId));
                param.Add(new MySqlParameter("@customerId", customer.customerId));
                // A null description is replaced on the caller's object itself, so the caller sees
                // an empty string afterwards. This also keeps the Trim call below from throwing.
                if (customer.Description == null)
                {
                    customer.Description = string.Empty;
                }

                // The description is trimmed and URL-encoded before it is stored, the same way as
                // at registration. For example, "  nice day " is stored as "nice+day", and readers
                // must decode the stored value.
                param.Add(new MySqlParameter("@description", HttpUtility.UrlEncode(customer.Description.Trim())));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateCustomer user: {0}, HR: {1}, Msg: {2}", customer.customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Returns Success when another row has the same trimmed account and UserNotFound when none
        /// does. An exception gives GenericException. Passing customerId excludes that customer's
        /// own row, so an update that keeps its own account name is not counted as a clash.
        /// </summary>
        public ResultCode CustomerAccountExist(string account, ulong? customerId = null)
        {
            log.InfoFormat("CustomerEngine::CustomerAccountExist account: {0}, customerId: {1}", account, customerId);
            try
            {
                var query = new StringBuilder();
                var result = ResultCode.Success;
                query.Append("SELECT account FROM customer");
                // The id filter is appended only when customerId has a value. For example, ("abc",
                // 7) produces "WHERE TRIM(account) = TRIM(@account) AND customerId <>
                // @customerId", while ("abc") alone checks every customer.
                query.Append(" WHERE TRIM(account) = TRIM(@account)" + (customerId == null ? "" : " AND customerId <> @customerId"));

                // @customerId is passed even when the SQL text does not use it. In that case its
                // null value has no effect on the query.
                using (var reader = GetDataFor(query.ToString(),
                    new MySqlParameter("@account", account),
                    new MySqlParameter("@customerId", customerId)))
                {
                    if(!reader.Read())
                    {
                        result = ResultCode.UserNotFound;
                    }

                    reader.Close();
                }
                return result;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::CustomerAccountExist account: {0}, customerId: {1}, HR: {2}, Msg: {3}", account, customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        public ResultCode CustomerMailAddressExist(string mailAddress, ulong? customerId = null)
        {
            log.InfoFormat("CustomerEngine::CustomerMailAddressExist mailAddress: {0}, customerId: {1}", mailAddress, customerId);
            try
            {
                var query = new StringBuilder();
                var result = ResultCode.Success;
                query.Append("SELECT mailAddress FROM customermailaddress");
                // As in CustomerAccountExist, a given customerId excludes that customer's own
                // address rows, so re-saving one's own address is not a clash.
                query.Append(" WHERE mailAddress = @mailAddress " + (customerId == null ? "" : " AND customerId <> @customerId"));

                using (var reader = GetDataFor(query.ToString(),
                    new MySqlParameter("@mailAddress", mailAddress),
                    new MySqlParameter("@customerId", customerId)))
                {
                    if (!reader.Read())
                    {
                        result = ResultCode.UserNotFound;
                    }

                    reader.Close();
                }
                return result;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::CustomerMailAddressExist mailAddress: {0}, customerId: {1}, HR: {2}, Msg: {3}", mailAddress, customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Registers a customer inside a single transaction. The steps run in order: the customer
        /// row, its id, category 1, every address, mail and phone row, then a subscription to
        /// customer 266. Then it commits and, for non-external customers, mails the confirmation
        /// link. result.result carries the ResultCode as a ulong, and result.customerId is set once
        /// the new row is read back.
        /// </summary>
        public CustomerRegistrationResult GetCustomerRegistrationId(inRegistrationData inData)
        {
            var result = new CustomerRegistrationResult();
            try
            {
                result.result = (ulong)ResultCode.Success;

                log.InfoFormat("CustomerEngine::CustomerRegistration invoked");

                //Registro su customer
                var registrationId = CreateRegistrationString(128);

                var sql = new StringBuilder();
                sql.Append("INSERT INTO customer (account, password, name, lastName, roleId, description, status, registrationId) VALUES (");
                sql.Append("@account, @password, @name, @lastName, @roleId, @description, @status, @registrationId");
                sql.Append(")");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@account", inData.account));
                // Only the output of Utilities.GetB64HashString is stored in the password column.
                // ResetPassword applies the same function, so both paths store passwords in the
                // same form.
                param.Add(new MySqlParameter("@password", Utilities.GetB64HashString(inData.password)));
                param.Add(new MySqlParameter("@name", inData.name));
                param.Add(new MySqlParameter("@lastName", inData.lastname));
                param.Add(new MySqlParameter("@roleId", inData.roleId));
                // Trimmed and URL-encoded like UpdateCustomer does. A null description throws
                // here, which the catch turns into GenericException with a rollback.
                param.Add(new MySqlParameter("@description", HttpUtility.UrlEncode(inData.description.Trim())));
                // External registrations are stored directly with DefaultStatus, the same status
                // ConfirmRegistration sets later. Other registrations keep the status sent by the
                // caller until the mail link is confirmed.
                param.Add(new MySqlParameter("@status", inData.external ? _configurationSettings.DefaultStatus : inData.status));
                param.Add(new MySqlParameter("@registrationId", registrationId));
                param.Add(new MySqlParameter("@dateRegistration", DateTime.Now));

                // Every insert of the registration runs in one transaction. Each failure path
                // calls Commit(false) and returns RegistrationFailed, so a half-registered customer is never left
                // behind.
                ConnectionStringManager.BeginTransaction();

                if (ExecuteCommand(sql.ToString(), param.ToArray()) != ResultCode.Success)
                {
                    //non è riuscito ad inserire il record, stop inserimento
                    ConnectionStringManager.Commit(false);
                    log.WarnFormat("CustomerEngine::CustomerRegistration failed to register account {0}", inData.account);
                    result.result = (ulong)ResultCode.RegistrationFailed;
                    return result;
                }

                sql.Clear();
                param.Clear();

                // The new id is read back by account inside the same transaction, so the row
                // inserted above is visible. If no row is read, customerId stays at its default
                // and the dependent inserts use that value.
                sql.Append("SELECT customerId FROM customer WHERE account = @account");
                param.Add(new MySqlParameter("@account", inData.account));
                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    if (reader.Read())
                    {
                        result.customerId = reader.GetUlong("customerId");
                    }

                    reader.Close();
                }

                //Inserimento categoria
                sql.Clear();
                param.Clear();

                sql.Append("INSERT INTO customercategory (customerId, categoryId) VALUES (");
                // Every new customer is placed in categoryId 1. A failure here rolls back the
                // customer row too.
                sql.Append("@customerId, 1");
                sql.Append(")");
                param.Add(new MySqlParameter("@customerId", result.customerId));

                if (ExecuteCommand(sql.ToString(), param.ToArray()) != ResultCode.Success)
                {
                    //non è riuscito ad inserire il record, stop inserimento
                    ConnectionStringManager.Commit(false);
                    log.WarnFormat("CustomerEngine::CustomerRegistration failed to register customercategory {0}", inData.account);
                    result.result = (ulong)ResultCode.RegistrationFailed;
                    return result;
                }

                // One customerdata row per address. An empty list inserts nothing, and a null list
                // throws and is rolled back through the catch.
                foreach (var addresses in inData.addresses)
                {
                    //Inserimento indirizzi
                    sql.Clear();
                    param.Clear();

                    sql.Append("INSERT INTO customerdata (customerId, streetAddress, city, province, zipCode, country) VALUES (");
                    sql.Append("@customerId, @streetAddress, @city, @province, @zipCode, @country");
                    sql.Append(")");

                    param.Add(new MySqlParameter("@customerId", result.customerId));
                    param.Add(new MySqlParameter("@streetAddress", addresses.street));
                    param.Add(new MySqlParameter("@city", addresses.city));
                    param.Add(new MySqlParameter("@province", addresses.province));
                    param.Add(new MySqlParameter("@zipCode", addresses.zip));
                    param.Add(new MySqlParameter("@country", addresses.country));

                    if (ExecuteCommand(sql.ToString(), param.ToArray()) != ResultCode.Success)
                    {
                        //non è riuscito ad inserire il record, stop inserimento
                        ConnectionStringManager.Commit(false);
                        log.WarnFormat("CustomerEngine::CustomerRegistration failed to register address {0}", inData.account);
                        result.result = (ulong)ResultCode.RegistrationFailed;
                        return result;
                    }
                }

                // Every address in the list is stored, but only mail[0] receives the confirmation
                // message further down.
                foreach (var mail in inData.mail)
                {
                    //Inserimento mail
                    sql.Clear();
                    param.Clear();

                    sql.Append("INSERT INTO customermailaddress (customerId, mailAddress) VALUES (");
                    sql.Append("@customerId, @mailAddress");
                    sql.Append(")");

                    param.Add(new MySqlParameter("@customerId", result.customerId));
                    param.Add(new MySqlParameter("@mailAddress", mail));

                    if (ExecuteCommand(sql.ToString(), param.ToArray()) != ResultCode.Success)
                    {
                        //non è riuscito ad inserire il record, stop inserimento
                        ConnectionStringManager.Commit(false);
                        log.WarnFormat("CustomerEngine::CustomerRegistration failed saving mail address {0}", inData.account);
                        result.result = (ulong)ResultCode.RegistrationFailed;
                        return result;
                    }
                }

                // One row per phone, each with its own type. The first failing insert rolls back
                // everything written so far in this registration.
                foreach (var phonenumber in inData.phonenumbers)
                {
                    //Inserimento telefono
                    sql.Clear();
                    param.Clear();

                    sql.Append("INSERT INTO customerphonetable (customerId, phoneType, phoneNumber) VALUES (");
                    sql.Append("@customerId, @phoneType, @phoneNumber");
                    sql.Append(")");

                    param.Add(new MySqlParameter("@customerId", result.customerId));
                    param.Add(new MySqlParameter("@phoneType", phonenumber.type));
                    param.Add(new MySqlParameter("@phoneNumber", phonenumber.number));

                    if (ExecuteCommand(sql.ToString(), param.ToArray()) != ResultCode.Success)
                    {
                        //non è riuscito ad inserire il record, stop inserimento
                        ConnectionStringManager.Commit(false);
                        log.WarnFormat("CustomerEngine::CustomerRegistration failed saving phone numbers {0}", inData.account);
                        result.result = (ulong)ResultCode.RegistrationFailed;
                        return result;
                    }
                }

                sql.Clear();
                param.Clear();
                // The new customer is subscribed to the fixed customer id 266, in the same
                // transaction as the other steps.
                sql.Append("INSERT INTO recap.customersubscriptions (customerId, followedCustomerId) VALUES (");
                sql.Append("@customerId, @followedCustomerId");
                sql.Append(")");

                param.Add(new MySqlParameter("@customerId", result.customerId));
                param.Add(new MySqlParameter("@followedCustomerId", 266));

                if (ExecuteCommand(sql.ToString(), param.ToArray()) != ResultCode.Success)
                {
                    //non è riuscito ad inserire il record, stop inserimento
                    ConnectionStringManager.Commit(false);
                    log.WarnFormat("CustomerEngine::CustomerRegistration failed saving customersubscriptions(followd: 266) {0}", inData.account);
                    result.result = (ulong)ResultCode.RegistrationFailed;
                    return result;
                }

                // The commit happens before the mail is sent, so a mail failure cannot undo the
                // registration. An exception after this point still sets GenericException, even though
                // the rows are already saved; one before it rolls the registration back.
                ConnectionStringManager.Commit(true);

                //Inizio processo di notifica per account
                //Invio mail di notifica
                var confirmURL = string.Format(_configurationSettings.WebPath + "ws/api/authentication/confirm/{0}/{1}", result.customerId, registrationId);
                if (!inData.external)
                {
                    // The confirmation goes to the first address only. An empty mail list throws
                    // here and ends up as GenericException.
                    MailHelper.SendMail(log, _smtpSettings, inData.mail[0], string.Format(MailTemplateMessage.RegistrationConfirmationMessage, inData.account, confirmURL), MailTemplateMessage.RegistrationConfirmationSubject);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::CustomerRegistration user: {0}, HR: {1}, Msg: {2}", inData.account, e.HResult, e.Message);
                ConnectionStringManager.Commit(false);
                result.result = (ulong)ResultCode.GenericException;
            }

            return result;
        }

        /// <summary>
        /// Builds a WHERE clause from whichever filter fields are set. addAnd records whether a
        /// condition is already written, so the first condition gets " WHERE " and the later ones
        /// get " AND ". With no fields set, the query returns every customer. Errors leave the list
        /// empty or partly filled and set GenericException.
        /// </summary>
        public Output<CustomerList> GetCustomer(CustomerFilter customerFilter)
        {
            var result = new Output<CustomerList>();
            result.Data = new CustomerList();
            result.Data.Customers = new List<Customer>();

            try
            {
                StringBuilder sql = new StringBuilder();
                var addAnd = false;
                sql.Append("SELECT * FROM customer");
                // The conditions in this block and the @ parameters added further down use
                // matching tests, so every placeholder written into the SQL gets a value.
                if (customerFilter.customerId != 0)
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    sql.Append("customerId = @customerId");
                    addAnd = true;
                }
                if (!string.IsNullOrWhiteSpace(customerFilter.account))
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    // Account search is a substring match on either the account or the name and
                    // last name joined with one space. A search text that spans both name parts
                    // therefore matches, for example "n L" against name "Ann" and lastName "Lee".
                    sql.Append("(account like @account");
                    sql.Append(" OR CONCAT_WS(' ', name, lastName) like @account)");
                    addAnd = true;
                }
                if (!string.IsNullOrWhiteSpace(customerFilter.name))
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    sql.Append("name like @name");
                    addAnd = true;

                }
                if (!string.IsNullOrWhiteSpace(customerFilter.lastName))
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    sql.Append("lastName like @lastName");
                    addAnd = true;

                }
                if (customerFilter.roleId != 0)
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    sql.Append("roleId = @roleId");
                    addAnd = true;
                }

                // Both -1 and 0 mean "any status", so customers with status 0 or -1 cannot be
                // selected through this filter.
                if (customerFilter.status != -1 && customerFilter.status != 0)
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    sql.Append("status = @status");
                    addAnd = true;
                }

                if (customerFilter.dateDeleted != null)
                {
                    if (addAnd)
                        sql.Append(" AND ");
                    else
                        sql.Append(" WHERE ");

                    // Keeps customers deleted on or before the given date. Rows whose dateDeleted
                    // is NULL fail the comparison in SQL and are excluded whenever this filter is
                    // set.
                    sql.Append("@dateDeleted >= dateDeleted");
                    addAnd = true;
                }

                log.InfoFormat("CustomerEngine::GetCustomer with filter, query: {0}", sql.ToString());

                var param = new List<MySqlParameter>();
                if (customerFilter.customerId > 0)
                    param.Add(new MySqlParameter("@customerId", customerFilter.customerId));
                // LIKE patterns are built by wrapping the text in %, so "abc" becomes "%abc%" and
                // matches the text anywhere in the column.
                if (!string.IsNullOrWhiteSpace(customerFilter.account))
                    param.Add(new MySqlParameter("@account", $"%{customerFilter.account}%"));
                if (!string.IsNullOrWhiteSpace(customerFilter.name))
                    param.Add(new MySqlParameter("@name", $"%{customerFilter.name}%"));
                if (!string.IsNullOrWhiteSpace(customerFilter.lastName))
                    param.Add(new MySqlParameter("@lastName", $"%{customerFilter.lastName}%"));
                if (customerFilter.roleId > 0)
                    param.Add(new MySqlParameter("@roleId", customerFilter.roleId));
                if (customerFilter.status != -1 && customerFilter.status != 0)
                    param.Add(new MySqlParameter("@status", customerFilter.status));
                if (customerFilter.dateDeleted != null)
                    param.Add(new MySqlParameter("@dateDeleted", customerFilter.dateDeleted));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.Customers.Add(CustomerHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                }

                // Uses the list overload, so file data is attached to every customer found in one
                // call after the reader is closed.
                CustomerHelper.LoadCustomerFile(fileHelper, result.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetCustomer : HR {0}, Msg: {1}", e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }

        /// <summary>
        /// Returns active mail rows for customers matching an exact status, role and deletion date.
        /// The join yields one row per customer-address pair.
        /// </summary>
        public Output<List<CustomerInfo>> GetCustomerMailAddress(int status, ulong roleId, DateTime dateDeleted)
        {
            var result = new Output<List<CustomerInfo>>();
            result.Data = new List<CustomerInfo>();

            try
            {
                StringBuilder sql = new StringBuilder();
                // dateDeleted is compared with equality, so only customers deleted on exactly that
                // date are returned. Customers whose dateDeleted is NULL never match.
                sql.Append("SELECT a.customerId, a.name, a.lastName, a.account, b.mailId, b.mailAddress FROM customer a inner join customermailaddress b on a.customerId = b.customerId WHERE a.status = @status AND a.roleId = @roleId AND a.dateDeleted = @dateDeleted");
                log.InfoFormat("CustomerEngine::GetCustomerMailAddress with filter, query: {0}", sql.ToString());

                var param = new List<MySqlParameter>
                {
                    new MySqlParameter("@status", status),
                    new MySqlParameter("@roleId", roleId),
                    new MySqlParameter("@dateDeleted", dateDeleted)
                };

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    while (reader.Read())
                    {
                        // Each row becomes its own CustomerInfo holding one mail. A customer with
                        // two addresses therefore appears twice, once for each address.
                        result.Data.Add(new CustomerInfo()
                        {
                            customer = CustomerHelper.ConvertFrom(reader),
                            mails = new List<CustomerMail>() { CustomerHelper.ConvertToCustomerMailFrom(reader) }
                        });
                    }
                    reader.Close();
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetCustomerMailAddress : HR {0}, Msg: {1}", e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }

        /// <summary>
        /// Returns one entry per device of every customer who follows customerId, read from the
        /// tokenDevice column only. The result is empty when nobody follows and null when the query
        /// throws, so callers must handle both cases.
        /// </summary>
        internal IEnumerable<CustomerBase> FollowersBaseList(ulong customerId)
        {
            try
            {
                var result = new List<CustomerBase>();

                var query = $"SELECT ctd.tokenDevice FROM customersubscriptions cs inner join customer cu on cs.customerId = cu.customerId inner join customerdevice ctd on ctd.customerid = cu.customerid WHERE cs.followedCustomerId = @customerId";

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Add(CustomerHelper.ConvertBaseFrom(reader));
                    }

                    reader.Close();
                }

                return result;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::FollowersBaseList : HR {0}, Msg: {1}", e.HResult, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the customers that customerId follows: subscription rows where customerId is the
        /// subscriber, joined to the followed customers. FollowersListToMe gives the opposite
        /// direction.
        /// </summary>
        internal Output<CustomerList> FollowersList(ulong customerId)
        {
            var result = new Output<CustomerList>();
            result.ResultCode = ResultCode.Success;
            result.Data = new CustomerList();
            result.Data.Customers = new List<Customer>();

            try
            {
                var query = $"SELECT cu.* FROM customersubscriptions cs inner join customer cu on cs.followedCustomerId = cu.customerId WHERE cs.customerId = @customerId";

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.Customers.Add(CustomerHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                }

                CustomerHelper.LoadCustomerFile(fileHelper, result.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                result.ResultCode = ResultCode.GenericException;
                log.ErrorFormat("CustomerEngine::FollowersList : HR {0}, Msg: {1}", e.HResult, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the customers who follow customerId: subscription rows whose followedCustomerId
        /// is this customer, joined back to the subscribers.
        /// </summary>
        internal Output<CustomerList> FollowersListToMe(ulong customerId)
        {
            var result = new Output<CustomerList>();
            result.ResultCode = ResultCode.Success;
            result.Data = new CustomerList();
            result.Data.Customers = new List<Customer>();

            try
            {
                var query = $"SELECT cu.* FROM customersubscriptions cs inner join customer cu on cs.customerId = cu.customerId WHERE cs.followedCustomerId = @customerId";

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.Customers.Add(CustomerHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                }

                CustomerHelper.LoadCustomerFile(fileHelper, result.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                result.ResultCode = ResultCode.GenericException;
                log.ErrorFormat("CustomerEngine::FollowersListToMe : HR {0}, Msg: {1}", e.HResult, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Builds a profile in several steps. It reads the customer row with follower and following
        /// counts, then recap, live and clip counts from the child engines, then every address,
        /// mail and phone row. An unknown customer returns UserNotFound before the later queries
        /// run. An exception at any step gives GenericException, and the parts already filled stay
        /// in Data.
        /// </summary>
        public Output<CustomerInfo> GetCustomerData(ulong customerId)
        {
            var result = new Output<CustomerInfo>();
            result.Data = new CustomerInfo();

            try
            {
                var sql = new StringBuilder();
                // Each derived table counts subscription rows per customer, and the left joins
                // keep customers who have none, which COALESCE turns into 0. For example, with
                // subscription rows (5,7), (5,9) and (8,5), customer 5 gets FollowingCount 2 and
                // FollowersCount 1.
                var query = @"
                    SELECT 
	                    c.*,
                        coalesce(followers.FollowersCount, 0) FollowersCount, 
                        coalesce(f.FollowingCount, 0) FollowingCount 
                        -- LiveCount, RecapCount, ClipsCount
                    FROM 
	                    customer c
                    left join 
	                    ( select customerId, count(*) FollowingCount 
	                        from customersubscriptions
                            group by customerId) f 
                            on f.customerId = c.customerId
                    left join 
	                    ( select followedCustomerId customerId, count(*) FollowersCount 
	                        from customersubscriptions
                            group by followedCustomerId) followers 
                            on followers.customerId = c.customerId
                    WHERE  
	                    c.customerId = @customerId
                ";
                sql.Append(query);
                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    if (reader.Read())
                    {
                        result.Data.customer = CustomerHelper.ConvertFrom(reader);
                        result.Data.FollowersCount = reader.GetUlong("FollowersCount");
                        result.Data.FollowingCount = reader.GetUlong("FollowingCount");
                    }
                    else
                        result.ResultCode = ResultCode.UserNotFound;

                    reader.Close();
                    CustomerHelper.LoadCustomerFile(fileHelper, result.Data.customer, _configurationSettings.WebPath);
                }

                // Stops here when the customer row was not found, so no count or detail queries
                // run for an unknown id.
                if (result.HasError)
                    return result;

                // Each count is copied only when its call reports no error. A failed count keeps
                // the value CustomerInfo started with and does not change this method's
                // ResultCode.
                var recapInfoClips = recapEngine.CustomerCount(customerId, false);
                if (!recapInfoClips.HasError)
                    result.Data.RecapCount = recapInfoClips.Data;

                var recapLiveInfoClips = recapEngine.CustomerJaldeTroCount(customerId);
                if (!recapLiveInfoClips.HasError)
                    result.Data.LiveCount = recapLiveInfoClips.Data;

                var clipInfo = clipEngine.CustomerCount(customerId);
                if (!clipInfo.HasError)
                    result.Data.ClipsCount = clipInfo.Data;

                sql.Clear();
                param.Clear();

                // All address, mail and phone rows are read, unlike UpdateCustomerData, which only
                // ever edits the first row of each.
                sql.Append("SELECT * FROM customerdata WHERE customerId = @customerId");
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    while(reader.Read())
                    {
                        result.Data.Addresses.Add(AddressesHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                }

                sql.Clear();
                param.Clear();

                sql.Append("SELECT * FROM customermailaddress WHERE customerId = @customerId");
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.mails.Add(CustomerHelper.ConvertToCustomerMailFrom(reader));
                    }

                    reader.Close();
                }

                sql.Clear();
                param.Clear();

                sql.Append("SELECT * FROM customerphonetable WHERE customerId = @customerId");
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.phones.Add(CustomerHelper.ConvertToCustomerPhoneFrom(reader));
                    }

                    reader.Close();
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetCustomerData : HR: {0}, Msg: {1}", e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }

        /// <summary>
        /// Updates a customer from flat request fields. It rejects an account or mail already used
        /// by another customer, updates the customer row, then updates or inserts the first
        /// address, mail and phone row. It opens no transaction of its own, so a failure at a later
        /// step leaves the earlier changes in place. Each failure maps to its own ResultCode.
        /// </summary>
        public ResultCode UpdateCustomerData(inUpdateCustomer customer)
        {
            try
            {
                //Verifico se esiste un utente con account e mail indicata 
                if (CustomerAccountExist(customer.account, customer.customerId) != ResultCode.UserNotFound)
                {
                    log.WarnFormat("AuthenticationController::UpdateCustomerData Account {0} already exist", customer.account);
                    return ResultCode.AccountAlreadyExist;
                }
                if (CustomerMailAddressExist(customer.mail, customer.customerId) != ResultCode.UserNotFound)
                {
                    log.WarnFormat("AuthenticationController::UpdateCustomerData Mail addresss {0} already exist", customer.mail);
                    return ResultCode.MailAddressAlreadyExist;
                }


                // The flat address, mail and phone fields are wrapped into the objects that the
                // helper methods below expect.
                customer.Address = new Addresses() { street = customer.addressStreet, city = customer.addressCity, province = customer.addressProvince, zip = customer.addressZip, country = customer.addressCountry };
                customer.Mail = new CustomerMailBase() { mail = customer.mail };
                customer.Phone = new CustomerPhone() { phoneType = customer.phoneType, phoneNumber = customer.phoneNumber };

                log.InfoFormat("CustomerEngine::UpdateCustomerData invoked customer: {0}", customer.customerId);

                //Primo update anagrafica cliente
                if (UpdateCustomer(customer) != ResultCode.Success)
                {
                    log.WarnFormat("CustomerEngine::UpdateCustomerData UPDATE customer: {0} failed", customer.customerId);
                    
                    return ResultCode.UpdateFailed;
                }
                
                log.InfoFormat("CustomerEngine::UpdateCustomerData UPDATE address customer: {0}", customer.customerId);
                
                //Inizio processo indirizzi
                if (customer.Address != null)
                {
                    var address = customer.Address;
                    // LIMIT 1 picks one existing address row. Only that row is updated, and any
                    // further addresses of the customer are left as they are.
                    var sqlIfExist = $"SELECT addressId FROM customerdata WHERE customerId = {customer.customerId} LIMIT 1;";
                    var sqlResult = ExecuteScalar<long>(sqlIfExist);
                    // A positive id means an address exists and is updated in place. Otherwise a
                    // new row is inserted, so a customer gets at most one address through this
                    // path.
                    if (sqlResult > 0)
                    {
                        address.addressId = ulong.Parse(sqlResult.ToString());
                        if (UpdateCustomerAddress(address) != ResultCode.Success)
                        {
                            return ResultCode.BadAddress;
                        }
                    }
                    else
                    {
                        if (InsertCustomerAddress(customer.customerId, address) != ResultCode.Success)
                        {
                            return ResultCode.BadAddress;
                        }
                    }
                }

                log.InfoFormat("CustomerEngine::UpdateCustomerData UPDATE mail customer: {0}", customer.customerId);
                //inizio processo email
                if (!String.IsNullOrEmpty(customer.Mail.mail))
                {
                    var sqlIfExist = $"SELECT mailId FROM customermailaddress WHERE customerId = {customer.customerId} LIMIT 1;";
                    var sqlResult = ExecuteScalar<long>(sqlIfExist);
                    var mail = customer.Mail;
                    if (sqlResult > 0)
                    {
                        if (UpdateMailAddress(ulong.Parse(sqlResult.ToString()), mail.mail) != ResultCode.Success)
                        {
                            log.WarnFormat("CustomerEngine::UpdateCustomerData failed to update mail address. Customer: {0}", customer.customerId);
                            return ResultCode.BadMail;
                        }
                    }
                    else
                    {
                        if (InsertMailAddress(customer.customerId, mail) != ResultCode.Success)
                        {
                            log.WarnFormat("CustomerEngine::UpdateCustomerData failed to insert mail address. Customer: {0}", customer.customerId);

                            return ResultCode.BadMail;
                        }
                    }
                }

                //inizio processo phone
                log.InfoFormat("CustomerEngine::UpdateCustomerData saving phones.........{0}", customer.customerId);

                if (customer.Phone != null)
                {
                    var sqlIfExist = $"SELECT phoneId FROM customerphonetable " +
                        $" WHERE customerId = {customer.customerId} LIMIT 1;";
                    // This uses a nullable scalar, where null means the customer has no phone row
                    // yet, which leads to an insert. Any value leads to an update of that row.
                    var sqlResult = ExecuteScalar<long?>(sqlIfExist);
                    log.InfoFormat("CustomerEngine::UpdateCustomerData have phone: {0}", sqlResult.HasValue);

                    var phone = customer.Phone;
                    if (sqlResult == null)
                    {
                        log.InfoFormat("CustomerEngine::UpdateCustomerData add new phone number: {0}", phone);

                        if (InsertPhoneNumber(customer.customerId, phone) != ResultCode.Success)
                        {
                            return ResultCode.BadPhoneNumber;
                        }
                    }
                    else
                    {
                        phone.phoneId = ulong.Parse(sqlResult.Value.ToString());

                        log.InfoFormat("CustomerEngine::UpdateCustomerData update new phone number: {0}", phone);
                        // The update result is returned directly, whereas a successful insert
                        // falls through to Success below. Either way, the phone is the last step.
                        return UpdatePhoneNumber(customer.customerId, phone);

                    }
                }

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateCustomerData user: {0}, HR: {1}, Msg: {2}", customer.customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Updates one address row selected by addressId alone. The customer id is not part of the
        /// WHERE clause, so callers must pass an addressId that belongs to the intended customer.
        /// </summary>
        public ResultCode UpdateCustomerAddress(Addresses addresses)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customerdata SET ");
                sql.Append("streetAddress = @streetAddress,");
                sql.Append("city = @city,");
                sql.Append("province = @province,");
                sql.Append("zipCode = @zipCode,");
                sql.Append("country = @country");
                sql.Append(" WHERE addressId = @addressId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@streetAddress", addresses.street));
                param.Add(new MySqlParameter("@city", addresses.city));
                param.Add(new MySqlParameter("@province", addresses.province));
                param.Add(new MySqlParameter("@zipCode", addresses.zip));
                param.Add(new MySqlParameter("@country", addresses.country));
                param.Add(new MySqlParameter("@addressId", addresses.addressId));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateCustomerAddress addressId: {0}, HR: {1}, Msg: {2}", addresses.addressId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Adds an address row for the given customer and returns the ExecuteCommand result.
        /// Exceptions are logged and give GenericException.
        /// </summary>
        public ResultCode InsertCustomerAddress(ulong customerId, AddressesBase addresses)
        {
            try
            {
                var sql = new StringBuilder();

                sql.Append("INSERT INTO customerdata (customerId, streetAddress, city, province, zipCode, country) VALUES (");
                sql.Append("@customerId, @streetAddress, @city, @province, @zipCode, @country");
                sql.Append(")");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@streetAddress", addresses.street));
                param.Add(new MySqlParameter("@city", addresses.city));
                param.Add(new MySqlParameter("@province", addresses.province));
                param.Add(new MySqlParameter("@zipCode", addresses.zip));
                param.Add(new MySqlParameter("@country", addresses.country));
                param.Add(new MySqlParameter("@customerId", customerId));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::InsertCustomerAddress : HR: {0}, Msg: {1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Replaces the text of one mail row selected by mailId. Uniqueness against other customers
        /// is checked only by callers such as UpdateCustomerData.
        /// </summary>
        public ResultCode UpdateMailAddress(ulong mailId, string mail)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customermailaddress SET mailAddress = @mailAddress WHERE mailId = @mailId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@mailId", mailId));
                param.Add(new MySqlParameter("@mailAddress", mail));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateMailAddress HR: {0}, Msg: {1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Adds one mail row for the customer and returns the ExecuteCommand result.
        /// </summary>
        public ResultCode InsertMailAddress(ulong customerId, CustomerMailBase mail)
        {
            try
            {
                var sql = new StringBuilder();

                sql.Append("INSERT INTO customermailaddress (customerId, mailAddress) VALUES (");
                sql.Append("@customerId, @mailAddress");
                sql.Append(")");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@mailAddress", mail.mail));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::InsertMailAddress customer {0}, mail: {1}, HR: {2}, Msg: {3}", customerId, mail.mail, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Adds one phone row with its type for the customer and returns the ExecuteCommand result.
        /// Exceptions are logged with the number and give GenericException.
        /// </summary>
        public ResultCode InsertPhoneNumber(ulong customerId, CustomerPhoneBase customerPhone)
        {
            try
            {
                var sql = new StringBuilder();

                sql.Append("INSERT INTO customerphonetable (customerId, phoneType, phoneNumber) VALUES (");
                sql.Append("@customerId, @phoneType, @phoneNumber");
                sql.Append(")");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@phoneType", customerPhone.phoneType));
                param.Add(new MySqlParameter("@phoneNUmber", customerPhone.phoneNumber));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::InsertPhoneNumber customer {0}, mail: {1}, HR: {2}, Msg: {3}", customerId, customerPhone.phoneNumber, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Updates type and number only when the phone row matches both phoneId and customerId, so
        /// an id belonging to another customer changes nothing.
        /// </summary>
        public ResultCode UpdatePhoneNumber(ulong customerId, CustomerPhone customerPhone)
        {
            try
            {
                var sql = new StringBuilder();

                sql.Append("UPDATE customerphonetable SET ");
                sql.Append("phoneType = @phoneType, ");
                sql.Append("phoneNumber = @phoneNumber ");
                sql.Append("WHERE phoneId = @phoneId AND customerId = @customerId; ");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@phoneId", customerPhone.phoneId));
                param.Add(new MySqlParameter("@phoneType", customerPhone.phoneType));
                param.Add(new MySqlParameter("@phoneNUmber", customerPhone.phoneNumber));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdatePhoneNumber customer {0}, phoneId: {1}, HR: {2}, Msg: {3}", customerId, customerPhone.phoneId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Soft-deletes a customer. It reads the customer to get the role, writes a status that
        /// depends on the role, and sets dateDeleted to the current date. When the status is 0, it
        /// then sends a push and a mail notice. A customer that cannot be read gives
        /// GenericException before anything is written.
        /// </summary>
        public ResultCode UpdateStatusDeletedCustomer(ulong customerId)
        {
            try
            {
                var customer = GetCustomer(customerId);
                if (customer.HasError)
                {
                    log.WarnFormat("CustomerController::UpdateStatusDeletedCustomer failed to get customer {0}", customerId);
                    return ResultCode.GenericException;
                }

                var status = -1;

                // Base marks the customer with status 2, and Certificate and Official with status
                // 0. Any other role is written as status -1. Only status 0 sends the notices below.
                switch (customer.Data.roleId)
                {
                    case (ulong)CustomerRoleId.Base:
                        status = 2;
                        break;
                    case (ulong)CustomerRoleId.Certificate:
                    case (ulong)CustomerRoleId.Official:
                        status = 0;
                        break;
                    default:
                        break;
                }

                var sql = new StringBuilder();
                // CURDATE() stores the date without a time of day, which is what GetCustomer's
                // dateDeleted filter and GetCustomerMailAddress compare against.
                sql.Append("UPDATE customer SET status = @status, dateDeleted = CURDATE() WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@status", status));

                var result = ExecuteCommand(sql.ToString(), param.ToArray());
                if (result == ResultCode.Success)
                {
                    // Notices are sent only after the status update succeeds. An exception while
                    // sending is caught below and returns GenericException, even though the status
                    // is already saved.
                    if (status == 0)
                    {
                        // App deleted customer notification
                        var tokenDevicesAndMails = clipEngine.GetTokenMailAddressOwnerCustomer(customerId);
                        tokenDevicesAndMails.Select(s => s.tokenDevice).Distinct().ToList()
                        .ForEach(f =>
                        {
                            // Each token is sent in its own call with a one-element list. The push
                            // gets the subject first and the message second, while the mail call
                            // below takes the message before the subject, matching
                            // MailHelper.SendMail's argument order.
                            _pushNotifications.SendPushNotification(new List<string>() { f }, string.Format(MailTemplateMessage.DeleteCustomerSubject, customer.Data.account), string.Format(MailTemplateMessage.DeleteCustomerMessage, customer.Data.account));
                        });
                        
                        // Web deleted customer notification
                        tokenDevicesAndMails.Select(s => s.mailAddress).Distinct().ToList()
                        .ForEach(f =>
                        {
                            MailHelper.SendMail(log, _smtpSettings, f, string.Format(MailTemplateMessage.DeleteCustomerMessage, customer.Data.account), string.Format(MailTemplateMessage.DeleteCustomerSubject, customer.Data.account));
                        });
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateStatusDeletedCustomer customer {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Bulk soft delete from a comma-separated id list. Spaces are stripped before FIND_IN_SET,
        /// so "12, 15,20" marks customers 12, 15 and 20. Every listed customer gets status 2
        /// whatever their role, and no notices are sent.
        /// </summary>
        public ResultCode UpdateStatusDeletedCustomers(string customerIds)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET status = 2, dateDeleted = CURDATE() WHERE FIND_IN_SET(customerId, REPLACE(@customerIds, ' ', ''))");

                var param = new List<MySqlParameter>
                {
                    new MySqlParameter("@customerIds", customerIds)
                };

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateStatusDeletedCustomers customers {0}, HR: {1}, Msg: {2}", customerIds, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Deletes an address only when it belongs to the given customer, because both ids must
        /// match. The ExecuteCommand result is returned as is.
        /// </summary>
        public ResultCode DeleteAddress(ulong customerId, ulong address)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("DELETE FROM customerdata WHERE customerId = @customerId and addressId = @addressId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@addressId", address));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::DeleteAddress customer {0}, address {1}, HR: {2}, Msg: {3}", customerId, address, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Deletes a mail row only when both customerId and mailId match, and returns the
        /// ExecuteCommand result.
        /// </summary>
        public ResultCode DeleteMail(ulong customerId, ulong mail)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("DELETE FROM customermailaddress WHERE customerId = @customerId and mailId = @mailId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@mailId", mail));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::DeleteMail customer {0}, mail {1}, HR: {2}, Msg: {3}", customerId, mail, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Deletes a phone row only when both customerId and phoneId match, and returns the
        /// ExecuteCommand result.
        /// </summary>
        public ResultCode DeletePhone(ulong customerId, ulong phone)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("DELETE FROM customerphonetable WHERE customerId = @customerId and phoneId = @phoneId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@phoneId", phone));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::DeletePhone customer {0}, phone {1}, HR: {2}, Msg: {3}", customerId, phone, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Compares the account exactly, without the TRIM that GetCustomer(string) applies, so an
        /// account with extra spaces is not found and gives false.
        /// </summary>
        public bool IsAdmin(string account)
        {
            var result = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append("SELECT roleId FROM customer WHERE account = @account");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@account", account));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    if (reader.Read())
                    {
                        // An unknown account, or any failure, yields false.
                        if (Convert.ToUInt64(reader["roleId"]) == (ulong)CustomerRoleId.Admin)
                        {
                            result = true;
                        }
                    }

                    reader.Close();
                }

                return result;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::IsAdmin user: {0}, HR: {1}, Msg: {2}", account, e.HResult, e.Message);
                return result;
            }
        }

        /// <summary>
        /// Hashes the new password with Utilities.GetB64HashString, the same function used at
        /// registration, and writes it by customer id.
        /// </summary>
        public ResultCode ResetPassword(ulong customerId, string password)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET password = @password WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@password", Utilities.GetB64HashString(password)));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::ResetPassword customer {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Finds the customer through a stored mail address, then writes the hashed password. An
        /// unknown address returns BadMail without any update. If several rows share the address,
        /// the first row read decides the customer.
        /// </summary>
        public ResultCode ResetPassword(string mail, string password)
        {
            try
            {
                log.InfoFormat("CustomerEngine::ResetPassword invoked for customer {0}", mail);

                var sql = new StringBuilder();
                sql.Append("SELECT customerId FROM customermailaddress WHERE mailAddress = @mailAddress");

                ulong customerId = 0;
                // Starts as GenericException and is replaced by Success or BadMail once the lookup
                // has run.
                var result = ResultCode.GenericException;

                using (var reader = GetDataFor(sql.ToString(), new MySqlParameter("@mailAddress", mail)))
                {
                    if (reader.Read())
                    {
                        customerId = reader.GetUlong("customerId");
                        result = ResultCode.Success;
                    }
                    else
                    {
                        log.WarnFormat("CustomerEngine::ResetPassword mail not found {0}", mail);
                        result = ResultCode.BadMail;
                    }

                    reader.Close();
                }

                if (result != ResultCode.Success)
                {
                    return result;
                }

                sql.Clear();
                sql.Append("UPDATE customer SET password = @password WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@password", Utilities.GetB64HashString(password)));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::ResetPassword customer {0}, HR: {1}, Msg: {2}", mail, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Returns every mail row of the customer. The list is empty when there are none, and Data
        /// keeps any rows read before an exception.
        /// </summary>
        public Output<List<CustomerMail>> GetMailAddress(ulong customerId)
        {
            var result = new Output<List<CustomerMail>>();
            result.Data = new List<CustomerMail>();

            try
            {
                var query = $"SELECT * FROM customermailaddress WHERE customerId = @customerId";
                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.Add(CustomerHelper.ConvertToCustomerMailFrom(reader));
                    }
                    reader.Close();
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetMailAddress user: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Inserts the subscription without checking whether it already exists. SubscribeCustomer
        /// performs that check first.
        /// </summary>
        public ResultCode Follow(ulong customerId, ulong followedCustomerId)
        {
            try
            {
                var query = $"INSERT INTO customersubscriptions (customerId, followedCustomerId) VALUES (@customerId, @followedCustomerId)";

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@followedCustomerId", followedCustomerId));

                return ExecuteCommand(query, param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::Follow customer {0} TO {1}, HR: {2}, Msg: {3}", customerId, followedCustomerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Stores coverName in the imageProfilo column. An unsuccessful update is reported as
        /// RegistrationFailed, and an exception as GenericException.
        /// </summary>
        internal ResultCode UpdateImageProfilo(ulong customerId, string coverName)
        {
            try
            {
                var query = $"UPDATE customer SET imageProfilo = @imageProfilo WHERE customerId = @customerId;";
                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@imageProfilo", coverName));

                if (ExecuteCommand(query, param.ToArray()) != ResultCode.Success)
                {
                    //non è riuscito ad inserire il record, stop inserimento
                    ConnectionStringManager.Commit(false);
                    log.WarnFormat("UpdateImageProfilo failed to Update customer {0}", customerId);
                    return ResultCode.RegistrationFailed;
                }

                ConnectionStringManager.Commit(true);
                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateImageProfilo customer {0} HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Reads every sport category. The query runs synchronously before the await, and Task.Run
        /// only hands back the finished list. On an exception the error is logged and the rows read
        /// so far are returned, possibly none.
        /// </summary>
        public async Task<List<SportCategories>> GetListSportCategories()
        {
            var result = new Output<SportCategories>();

            List<SportCategories> res_list = new List<SportCategories>();

            try
            {
                var query = $"SELECT * FROM recap.sportcategories;";

                using (var reader = GetDataFor(query))
                {
                    while (reader.Read())
                    {
                        res_list.Add(SportCategories.ConvertFrom(reader));
                    }

                    reader.Close();
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetListSportCategories : HR {0}, Msg: {1}", e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }
            return await Task.Run(() =>
            {
                return res_list;
            });
        }
        /// <summary>
        /// Returns the categories the customer is subscribed to, by joining sportcategories to
        /// customercategory. Success is set only after the whole read finishes.
        /// </summary>
        public Output<List<SportCategories>> GetListSportCategoriesById(ulong customerId)
        {
            var result = new Output<List<SportCategories>>();
            result.Data = new List<SportCategories>();

            try
            {
                var query = $"SELECT * FROM recap.sportcategories c INNER JOIN recap.customercategory cc ON c.categoryId = cc.categoryId Where cc.customerId = @customerId;";
                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                using (var reader = GetDataFor(query, param.ToArray()))
                {
                    while (reader.Read())
                    {
                        result.Data.Add(SportCategories.ConvertFrom(reader));
                    }

                    reader.Close();
                }

                result.ResultCode = ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetListSportCategoriesById HR {0}, Msg: {1}",  e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Adds a category subscription. The ExecuteCommand result is not inspected, so Success is
        /// returned unless an exception is thrown.
        /// </summary>
        public ResultCode Subscribe(ulong customerId, ulong categoryId)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("INSERT INTO recap.customercategory (customerId, categoryId) VALUES (");
                sql.Append("@customerId, @categoryId");
                sql.Append(")");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@categoryId", categoryId));

                ExecuteCommand(sql.ToString(), param.ToArray());

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::Subscribe user: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Removes one category subscription. As in Subscribe, only an exception changes the
        /// returned Success.
        /// </summary>
        public ResultCode UnSubscribe(ulong customerId, ulong categoryId)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("Delete From recap.customercategory Where customerId = @customerId AND categoryId = @categoryId;");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@categoryId", categoryId));

                ExecuteCommand(sql.ToString(), param.ToArray());

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UnSubscribe user: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Follows a customer only when no subscription row exists for the pair, so calling it
        /// twice leaves one row. The insert reuses the same parameter list as the existence check,
        /// because both statements take the same two values.
        /// </summary>
        public ResultCode SubscribeCustomer(ulong customerId, ulong followedCustomerId)
        {
            try
            {
                var isExist = false;
                var sql = new StringBuilder();
                sql.Append("SELECT * FROM recap.customersubscriptions WHERE customerId = @customerId AND followedCustomerId = @followedCustomerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@followedCustomerId", followedCustomerId));

                using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    isExist = reader.Read();
                    reader.Close();
                }

                if (!isExist)
                {
                    sql = new StringBuilder();
                    sql.Append("INSERT INTO recap.customersubscriptions (customerId, followedCustomerId) VALUES (");
                    sql.Append("@customerId, @followedCustomerId");
                    sql.Append(")");

                    ExecuteCommand(sql.ToString(), param.ToArray());
                }

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::SubscribeCustomer customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Removes the subscription for the pair. Success is returned whether or not a row existed,
        /// unless an exception is thrown.
        /// </summary>
        public ResultCode UnSubscribeCustomer(ulong customerId, ulong followedCustomerId)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("Delete From recap.customersubscriptions Where customerId = @customerId AND followedCustomerId = @followedCustomerId;");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@followedCustomerId", followedCustomerId));

                ExecuteCommand(sql.ToString(), param.ToArray());

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UnSubscribe customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Same query direction as FollowersList: the customers that customerId follows, with file
        /// data attached after the read. Success is set only once the reader finishes without
        /// error.
        /// </summary>
        public Output<CustomerList> GetListCustomerFollowedById(ulong customerId)
        {
            var result = new Output<CustomerList>();
            result.Data = new CustomerList();
            result.Data.Customers = new List<Customer>();

            var query = $"SELECT c.* FROM recap.customer c INNER JOIN recap.customersubscriptions cs ON c.customerId = cs.followedCustomerId  WHERE cs.customerId = @customerId;";

            try
            {
                using (var reader = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
                {
                    while (reader.Read())
                    {
                        result.Data.Customers.Add(CustomerHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                    result.ResultCode = ResultCode.Success;
                }

                CustomerHelper.LoadCustomerFile(fileHelper, result.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetListCustomerFollowedById customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Lists the customers that customerId follows as CustomerInfoClipsFollowed objects without
        /// files or content. GetActivityCustomerFollowedById fills them in afterwards.
        /// </summary>
        public Output<CustomerListClipsFollowed> GetListCustomerActivityById(ulong customerId)
        {
            var result = new Output<CustomerListClipsFollowed>();
            result.Data = new CustomerListClipsFollowed();
            result.Data.Customers = new List<CustomerInfoClipsFollowed>();
            var query = $"SELECT c.* FROM recap.customer c INNER JOIN recap.customersubscriptions cs ON c.customerId = cs.followedCustomerId  WHERE cs.customerId = @customerId;";
            try
            {
                using (var reader = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
                {
                    while (reader.Read())
                    {
                        result.Data.Customers.Add(CustomerHelper.ConvertFromCustomerInfoClipsFollowed(reader));
                    }

                    reader.Close();
                    result.ResultCode = ResultCode.Success;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetListCustomerActivityById customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }
            return result;
        }
        /// <summary>
        /// Builds an activity feed for every followed customer. For each one it loads recaps with
        /// their clips, live recaps with their clips, and hashtags whose recaps and live recaps get
        /// clips without video files. File data is loaded last for the whole list.
        /// </summary>
        public Output<CustomerListClipsFollowed> GetActivityCustomerFollowedById(ulong customerId)
        {
            var result = new Output<CustomerListClipsFollowed>();
            result.Data = new CustomerListClipsFollowed();
            result.Data.Customers = new List<CustomerInfoClipsFollowed>();

            try
            {
                var res = GetListCustomerActivityById(customerId);
                result.ResultCode = res.ResultCode;
                if (result.HasError)
                    return result;

                result.Data.Customers = res.Data.Customers;

                foreach (var customer in result.Data.Customers)
                {
                    var recapList = recapEngine.GetRecaps(new RecapsCustomerPaginate() { customerId = customer.customerId });
                    // ResultCode is overwritten by each sub-call, so the final code is the one
                    // from the last sub-call that set it, not a combination of all of them.
                    result.ResultCode = recapList.ResultCode;
                    customer.Recaps = recapList.Data.entities;
                    foreach (var recapClips in customer.Recaps) // Clips
                    {
                        Output<ClipList> clipLists = clipEngine.GetListByFilter(new ClipFilter() { recapId = recapClips.recapId });
                        recapClips.Clips = clipLists.Data.entities;
                    }

                    var recapLiveList = recapEngine.GetListRecapLiveById(customer.customerId); //clip della recap in diretta
                    result.ResultCode = recapLiveList.ResultCode;
                    customer.RecapsLive = recapLiveList.Data.entities;
                    foreach (var recapLivesClips in customer.RecapsLive) // CLips
                    {
                        Output<ClipList> clipLists = clipEngine.GetListByFilter(new ClipFilter() { recapId = recapLivesClips.recapId });
                        recapLivesClips.Clips = clipLists.Data.entities;
                    }

                    // The hashtag engine returns the hashtags already split into Recaps and
                    // RecapsLive. Here only their clips are added, with GetVideoFiles off.
                    HashtagListClipsFollowed hashtagList = hashtagEngine.GetHashtagByCustomerId(customer.customerId);
                    customer.Hashtags = hashtagList.Hashtags;
                    foreach (var hashtag in customer.Hashtags)  // Recaps
                    {
                        foreach (var recapClips in hashtag.Recaps)
                        {
                            Output<ClipList> clipLists = clipEngine.GetListByFilter(new ClipFilter() { recapId = recapClips.recapId, GetVideoFiles = false });
                            recapClips.Clips = clipLists.Data.entities;
                        }
                        foreach (var recapLivesClips in hashtag.RecapsLive)
                        {
                            Output<ClipList> clipLists = clipEngine.GetListByFilter(new ClipFilter() { recapId = recapLivesClips.recapId, GetVideoFiles = false });
                            recapLivesClips.Clips = clipLists.Data.entities;
                        }
                    }
                }

                CustomerHelper.LoadCustomerFollowedFile(fileHelper, result.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetActivityCustomerFollowedById customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }
            return result;
        }
        /// <summary>
        /// Returns the hashtags the customer subscribes to, by joining hashtag to
        /// hashtagsubscriptions.
        /// </summary>
        public Output<HashtagList> GetListHashtagFollowedById(ulong customerId)
        {
            var result = new Output<HashtagList>();
            result.Data = new HashtagList();
            result.Data.entities = new List<Hashtag>();

            var query = $"SELECT h.* FROM recap.hashtag h INNER JOIN recap.hashtagsubscriptions hs ON h.hashtagId = hs.hashtagId  WHERE hs.customerId = @customerId;";

            try
            {
                using (var reader = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
                {
                    while (reader.Read())
                    {
                        result.Data.entities.Add(HashtagHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                    result.ResultCode = ResultCode.Success;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetListHashtagFollowedById customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Same hashtag query as GetListHashtagFollowedById, but each row becomes a
        /// HashtagInfoClipsFollowed with empty content for GetActivityHashtagFollowedById to fill.
        /// </summary>
        public Output<HashtagListClipsFollowed> GetListHashtagActivityFollowedById(ulong customerId)
        {
            var result = new Output<HashtagListClipsFollowed>();
            result.Data = new HashtagListClipsFollowed();
            result.Data.Hashtags = new List<HashtagInfoClipsFollowed>();
            var query = $"SELECT h.* FROM recap.hashtag h INNER JOIN recap.hashtagsubscriptions hs ON h.hashtagId = hs.hashtagId  WHERE hs.customerId = @customerId;";

            try
            {
                using (var reader = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
                {
                    while (reader.Read())
                    {
                        result.Data.Hashtags.Add(HashtagHelper.ConvertFromHashtagInfoClip(reader));
                    }

                    reader.Close();
                    result.ResultCode = ResultCode.Success;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetListHashtagActivityFollowedById customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }
            return result;
        }
        /// <summary>
        /// For each followed hashtag, loads its clips with video files, then its recaps split into
        /// live and ordinary ones. Each recap then gets its clips without video files. ResultCode
        /// follows the last sub-call, as in GetActivityCustomerFollowedById.
        /// </summary>
        public Output<HashtagListClipsFollowed> GetActivityHashtagFollowedById(ulong customerId)
        {
            var result = new Output<HashtagListClipsFollowed>();
            result.Data = new HashtagListClipsFollowed();
            result.Data.Hashtags = new List<HashtagInfoClipsFollowed>();

            try
            {
                var res = GetListHashtagActivityFollowedById(customerId);
                result.ResultCode = res.ResultCode;

                if (result.HasError)
                    return result;

                result.Data.Hashtags = res.Data.Hashtags;

                foreach (var hashtag in result.Data.Hashtags)
                {
                    //clip dell'hashtag
                    var clipList = clipEngine.GetListByFilter(new ClipFilter { hashtagsIds = new List<ulong>() { hashtag.hashtagId }, GetVideoFiles = true });
                    result.ResultCode = clipList.ResultCode;
                    hashtag.Clips = clipList.Data.entities;

                    //recap dell'hashtag
                    var recapList = recapEngine.GetRecapListByIdHashtag(hashtag.hashtagId);
                    result.ResultCode = recapList.ResultCode;
                    foreach (var recap in recapList.Data.entities)
                    {
                        // A recap with a liveStartDate goes to RecapsLive and every other one to
                        // Recaps, so each recap lands in exactly one of the two lists.
                        if (recap.liveStartDate != null)
                            hashtag.RecapsLive.Add(recap);
                        else
                            hashtag.Recaps.Add(recap);
                    }

                    foreach (var recapClips in hashtag.Recaps) // Clips
                    {
                        Output<ClipList> clipLists = clipEngine.GetListByFilter(new ClipFilter() { recapId = recapClips.recapId, GetVideoFiles = false });
                        recapClips.Clips = clipLists.Data.entities;
                    }


                    foreach (var recapLivesClips in hashtag.RecapsLive) // Clips
                    {
                        Output<ClipList> clipLists = clipEngine.GetListByFilter(new ClipFilter() { recapId = recapLivesClips.recapId, GetVideoFiles = false });
                        recapLivesClips.Clips = clipLists.Data.entities;
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetActivityHashtagFollowedById customer: {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }
            return result;
        }
        /// <summary>
        /// Each table gets a delete followed by an insert in one batch, so liking a clip twice
        /// still leaves exactly one row in customerlikes and one in customer_preferiti. This method
        /// does not change the clipstatistics counter that UnLikeClip decrements. The
        /// ExecuteCommand result is not inspected.
        /// </summary>
        public ResultCode LikeClip(CustomerLikeClipIn customerLikeClipIn)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("DELETE FROM recap.customerlikes WHERE customerId = @customerId AND clipId = @clipId;");
                sql.Append("INSERT INTO recap.customerlikes (customerId, clipId) VALUES (");
                sql.Append("@customerId, @clipId");
                sql.Append(");");
                sql.Append("DELETE FROM recap.customer_preferiti WHERE customerId = @customerId AND clipId = @clipId;");
                sql.Append("INSERT INTO recap.customer_preferiti (customerId, clipId) VALUES (");
                sql.Append("@customerId, @clipId");
                sql.Append(");");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerLikeClipIn.customerId));
                param.Add(new MySqlParameter("@clipId", customerLikeClipIn.clipId));

                ExecuteCommand(sql.ToString(), param.ToArray());
                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::LikeClip Customer: {0}, HR: {1}, Msg: {2}", customerLikeClipIn.customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Removes the like and the favourite row, then lowers the clipstatistics like counter by
        /// one if this customer had liked the clip. For example, with clipLike 5 and an existing
        /// like, 4 is written back.
        /// </summary>
        public ResultCode UnLikeClip(CustomerLikeClipIn customerLikeClipIn)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("Delete From recap.customerlikes WHERE customerId = @customerId And clipId = @clipId;");
                sql.Append("Delete From recap.customer_preferiti WHERE customerId = @customerId And clipId = @clipId;");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerLikeClipIn.customerId));
                param.Add(new MySqlParameter("@clipId", customerLikeClipIn.clipId));

                // The count is taken before the delete runs. Checking afterwards would always find
                // zero and never lower the counter.
                bool liked = ExecuteScalar<long>("SELECT COUNT(*) FROM recap.customerlikes WHERE customerId = @customerId And clipId = @clipId", param.ToArray()) > 0;
                ExecuteCommand(sql.ToString(), param.ToArray());

                // Visualizzo il numero di like delle clip x Stats Clip
                var isChange = false;
                var num_like = 0;
                sql.Clear();
                sql.Append("SELECT * FROM clipstatistics WHERE clipId = @clipId");
                using (var reader = GetDataFor(sql.ToString(), new MySqlParameter("@clipId", customerLikeClipIn.clipId)))
                {
                    if (reader.Read())
                    {
                        num_like = Convert.ToInt32(reader["clipLike"]);
                        // The stored like counter is decremented only while it is above zero, so
                        // it never goes negative, and only when a like of this customer was
                        // removed. A clip with no clipstatistics row is left untouched.
                        if (num_like > 0 && liked)
                        {
                            num_like--;
                            isChange = true;
                        }
                    }

                    reader.Close();
                }

                if (isChange)
                {
                    sql.Clear();
                    // num_like is an int computed above, so it is written directly into the SQL
                    // text while clipId stays a parameter.
                    sql.Append($"UPDATE clipstatistics SET clipLike = {num_like} WHERE clipId = @clipId");

                    ExecuteCommand(sql.ToString(), new MySqlParameter("@clipId", customerLikeClipIn.clipId));
                }

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UnLikeClip Customer: {0}, HR: {1}, Msg: {2}", customerLikeClipIn.customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Records a push token for a customer's device inside one transaction. There are two
        /// paths. If this token is already stored for the customer without a deviceId, the given
        /// deviceId is filled in. Otherwise the row for customer and deviceId is updated with the
        /// new token, name and type, or a new row is inserted, and rows of other customers with the
        /// same deviceId are then removed.
        /// </summary>
        public ResultCode UpdateCustomerToken(inRefreshToken refreshToken)
        {
            try
            {
                // A null deviceId becomes an empty string here, so the comparisons with
                // string.Empty below and the stored value treat a missing id as "".
                refreshToken.deviceId = string.IsNullOrEmpty(refreshToken.deviceId) ? string.Empty : refreshToken.deviceId;

                ConnectionStringManager.BeginTransaction();

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@tokenDevice", refreshToken.tokenDevice));
                param.Add(new MySqlParameter("@customerId", refreshToken.customerId));
                param.Add(new MySqlParameter("@deviceId", string.IsNullOrEmpty(refreshToken.deviceId) ? "" : refreshToken.deviceId));
                param.Add(new MySqlParameter("@deviceName", string.IsNullOrEmpty(refreshToken.deviceName) ? "" : refreshToken.deviceName));
                param.Add(new MySqlParameter("@deviceType", string.IsNullOrEmpty(refreshToken.deviceType) ? "" : refreshToken.deviceType));

                var sql = new StringBuilder();

                // gestione App riavviata e deviceId già registrato in precedenza
                var deviceIdIsEmpty = false;
                // Only a request with a deviceId can fill in an older row. Without one, the lookup
                // is skipped and the else path is taken.
                if (refreshToken.deviceId != string.Empty)
                {
                    sql.Clear();
                    sql.Append("SELECT deviceId ");
                    sql.Append("FROM customerdevice ");
                    sql.Append("WHERE customerId = @customerId ");
                    sql.Append("AND tokenDevice = @tokenDevice");

                    using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                    {
                        if (reader.Read())
                        {
                            deviceIdIsEmpty = reader.GetString("deviceId") == string.Empty;
                        }
                        reader.Close();
                    }
                }

                // This branch only sets deviceId on the existing token row. It does not run the
                // cleanup of other customers' rows for the device.
                if (deviceIdIsEmpty)
                {
                    sql.Clear();
                    sql.Append("UPDATE customerdevice SET ");
                    sql.Append("deviceId = @deviceId ");
                    sql.Append("WHERE customerId = @customerId ");
                    sql.Append("AND tokenDevice = @tokenDevice");

                    ExecuteCommand(sql.ToString(), param.ToArray());
                }
                else
                {
                    var sqlIfExist = false;
                    sql.Clear();
                    sql.Append("SELECT tokenDevice ");
                    sql.Append("FROM customerdevice ");
                    sql.Append("WHERE customerId = @customerId ");
                    sql.Append("AND deviceId = @deviceId");
                    // With an empty deviceId, this lookup matches the customer's row stored
                    // without a deviceId, so its token is replaced instead of adding another
                    // empty-id row.
                    using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                    {
                        sqlIfExist = reader.Read();
                        reader.Close();
                    }

                    sql.Clear();
                    if (sqlIfExist)
                    {
                        sql.Append("UPDATE customerdevice SET ");
                        sql.Append("tokenDevice = @tokenDevice, ");
                        sql.Append("deviceName = @deviceName, ");
                        sql.Append("deviceType = @deviceType ");
                        sql.Append("WHERE customerId = @customerId ");
                        sql.Append("AND deviceId = @deviceId");
                    }
                    else
                    {
                        sql.Append("INSERT INTO customerdevice (customerId, tokenDevice, deviceId, deviceName, deviceType) VALUES (");
                        sql.Append("@customerId, ");
                        sql.Append("@tokenDevice, ");
                        sql.Append("@deviceId, ");
                        sql.Append("@deviceName, ");
                        sql.Append("@deviceType");
                        sql.Append(")");
                    }

                    ExecuteCommand(sql.ToString(), param.ToArray());

                    // cancella vecchi tokenDevice comuni
                    sql.Clear();
                    // Any row for this deviceId that belongs to another customer is removed, so a
                    // physical device stays registered to only the customer who last refreshed
                    // from it. Rows without a deviceId name no device and are kept.
                    sql.Append("DELETE FROM customerdevice WHERE deviceId = @deviceId AND customerId <> @customerId");
                    if (refreshToken.deviceId != string.Empty)
                    {
                        ExecuteCommand(sql.ToString(), param.ToArray());
                    }
                }

                // All of the steps above commit together. An exception rolls them back and
                // returns GenericException.
                ConnectionStringManager.Commit(true);
                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateCustomerToken customerId: {0}, HR: {1}, Msg: {2}", refreshToken.customerId, e.HResult, e.Message);
                ConnectionStringManager.Commit(false);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Returns up to 10 customers in random order, a different selection on each call, with
        /// file data attached.
        /// </summary>
        public Output<CustomerList> GetRandomListCustomers()
        {
            var result = new Output<CustomerList>();
            result.Data = new CustomerList();
            result.Data.Customers = new List<Customer>();

            var query = $"SELECT * FROM recap.customer ORDER BY RAND() LIMIT 10;";

            try
            {
                using (var reader = GetDataFor(query, new MySqlParameter()))
                {
                    while (reader.Read())
                    {
                        result.Data.Customers.Add(CustomerHelper.ConvertFrom(reader));
                    }

                    reader.Close();
                    result.ResultCode = ResultCode.Success;
                }
                CustomerHelper.LoadCustomerFile(fileHelper, result.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::GetRandomListCustomers : HR {0}, Msg: {1}", e.HResult, e.Message);
                result.ResultCode = ResultCode.GenericException;
            }

            return result;
        }
        /// <summary>
        /// Confirms a registration by setting DefaultStatus and clearing registrationId to an empty
        /// string. The key from the mailed link is not compared here. A second call simply writes
        /// the same values again.
        /// </summary>
        public ResultCode ConfirmRegistration(ulong customerId)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET ");
                sql.Append("status = @defaultStatus");
                sql.Append(", registrationId = ''");
                sql.Append(" WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@defaultStatus", _configurationSettings.DefaultStatus));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::ConfirmRegistration : HR {0}, Msg: {1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        #region Private Methods
        /// <summary>
        /// Restituisce il key per confermare la registrazione, viene inserito nella url che viene inviata per mail
        /// </summary>
        private string CreateRegistrationString(int len)
        {
            string randStr;

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // Computes how many random bytes give len Base64 characters: each byte carries 8
                // bits and each character 6, rounded up. For len 128, (768 + 7) / 8 = 96 bytes,
                // which Base64 turns into exactly 128 characters with no padding.
                int byte_length = (len * 6 + 7) / 8;

                byte[] randBytes = new byte[byte_length];

                rng.GetBytes(randBytes);

                // Each '/' is replaced with '9' because the key becomes the last path segment of
                // the confirmation URL, where a '/' would split it into two segments.
                randStr = System.Convert.ToBase64String(randBytes).Replace('/', '9');
            }

            return randStr;
        }
        #endregion

        /// <summary>
        /// Writes any status value given by the caller, without the role mapping or dateDeleted
        /// change that UpdateStatusDeletedCustomer applies.
        /// </summary>
        public ResultCode SetCustomerStatus(ulong customerId, int status)
        {
            try
            {
                log.InfoFormat("CustomerEngine::SetCustomerStatus : customerId {0}, status: {1}", customerId, status);
                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET status = @status WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));
                param.Add(new MySqlParameter("@status", status));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::SetCustomerStatus : HR {0}, Msg: {1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Adds a category with the given description. The ExecuteCommand result is not inspected,
        /// so Success is returned unless an exception is thrown.
        /// </summary>
        public ResultCode CreateSportCategories(string categoryDescription)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("INSERT INTO recap.sportcategories (categoryDescription) VALUES (");
                sql.Append("@categoryDescription");
                sql.Append(")");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@categoryDescription", categoryDescription));

                ExecuteCommand(sql.ToString(), param.ToArray());

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::CreateSportCategories : HR {0}, Msg: {1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Deletes the category with that id. Success is returned whether or not a row matched,
        /// unless an exception is thrown.
        /// </summary>
        public ResultCode DeleteSportCategories(ulong sportCategoryId)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("DELETE from sportcategories WHERE categoryId = @sportCategoryId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@sportCategoryId", sportCategoryId));

                ExecuteCommand(sql.ToString(), param.ToArray());

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::DeleteSportCategories generic exception: HR {0}-{1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Renames one category. As with the other category methods, only an exception changes the
        /// returned Success.
        /// </summary>
        public ResultCode ChangeCategoryDescription(ulong id, string description)
        {
            try
            {
                var query = $"UPDATE sportcategories SET categoryDescription = @description WHERE categoryId = @id";
                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@description", description));
                param.Add(new MySqlParameter("@id", id));

                ExecuteCommand(query, param.ToArray());

                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::ChangeCategoryDescription generic exception: HR {0}-{1}", e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// pwd is written as given, by account, without the GetB64HashString step that
        /// ResetPassword and registration apply. The value passed must therefore already be in the
        /// stored form.
        /// </summary>
        public ResultCode UpdateCustomerPwd(string account, string pwd)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET ");
                sql.Append("password = @password ");
                sql.Append("WHERE account = @account");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@account", account));
                param.Add(new MySqlParameter("@password", pwd));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::UpdateCustomerPwd user: {0}, HR: {1}, Msg: {2}", account, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Restores a soft-deleted customer by setting status 1 and clearing dateDeleted to NULL.
        /// After this, the dateDeleted filters no longer select the customer.
        /// </summary>
        public ResultCode SetNullDateDeleteCustomer(ulong customerId)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("UPDATE customer SET status = 1, dateDeleted = NULL WHERE customerId = @customerId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", customerId));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::SetNullDateDeleteCustomer customer {0}, HR: {1}, Msg: {2}", customerId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }

        public void JobCustomerDelete()
        {
            try
            {
                log.InfoFormat("CustomerEngine::JobCustomerDelete: Start");

                log.InfoFormat("CustomerEngine::JobCustomerDelete: End");
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::JobCustomerDelete failed. Rc: {0} - {1}", e.HResult, e.Message);
            }
        }

        /// <summary>
        /// Removes the device row for this customer and deviceId. A missing deviceId becomes an
        /// empty string, matching how UpdateCustomerToken stores devices without an id, so such
        /// rows can be removed too.
        /// </summary>
        public ResultCode DeleteCustomerDevice(inLogout input)
        {
            try
            {
                var sql = new StringBuilder();
                sql.Append("DELETE FROM customerdevice ");
                sql.Append("WHERE customerId = @customerId AND ");
                sql.Append("deviceId = @deviceId");

                var param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@customerId", input.customerId));
                param.Add(new MySqlParameter("@deviceId", string.IsNullOrEmpty(input.deviceId) ? string.Empty : input.deviceId));

                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::DeleteCustomerDevice customerId: {0}, deviceId: {1}, HR: {2}, Msg: {3}", input.customerId, input.deviceId, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        /// <summary>
        /// Deletes every customerdevice row for each distinct token, one statement per token,
        /// without a transaction. For example, ["a","b","a"] runs two deletes. An exception stops
        /// the remaining tokens while the earlier deletes stay done. The joined string is used only
        /// in log messages.
        /// </summary>
        public ResultCode JobDeleteCustomerDeviceByTokenDevice(IEnumerable<string> input)
        {
            string tokenDevice = string.Join(",", input.Distinct());
            try
            {
                log.InfoFormat("CustomerEngine::JobDeleteCustomerDeviceByTokenDevice: tokenDevice: {0}", tokenDevice);
                var sql = new StringBuilder();
                var param = new List<MySqlParameter>();
                input.Distinct().ToList()
                    .ForEach(f =>
                    {
                        sql.Clear();
                        sql.Append("DELETE FROM customerdevice ");
                        sql.Append("WHERE tokenDevice = @tokenDevice");

                        param.Clear();
                        param.Add(new MySqlParameter("@tokenDevice", f));

                        ExecuteCommand(sql.ToString(), param.ToArray());
                    });
                return ResultCode.Success;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CustomerEngine::JobDeleteCustomerDeviceByTokenDevice tokenDevice: {0}, HR: {1}, Msg: {2}", tokenDevice, e.HResult, e.Message);
                return ResultCode.GenericException;
            }
        }
        #endregion
    }
}
