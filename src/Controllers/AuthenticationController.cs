/*
 * Exposes the authentication HTTP endpoints: account-and-password login, login by mail address
 * alone, registration, activation confirmation, logout and two small utility endpoints. Each
 * action builds a CustomerEngine through GetCustomerEngine, plus a RoleEngine on the same
 * connection string where a role is needed, then reads or updates the customer. Each refusal
 * becomes an outLoginData status holding a ResultCode and the matching errorMsg_IT message. Both
 * login paths end the same way: record first access, copy customer fields into the result and
 * attach a signed JWT from GetBearerToken. Each action catches its own exceptions, logs them and
 * returns a generic-exception status instead of letting them propagate.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.IdentityModel.Tokens;
using recapweb.Common;
using recapweb.Interfaces;
using recapweb.Models;
using recapweb.Models.DataBase;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using recapweb.Helper;
using System.Data.Common;
using Microsoft.Extensions.Options;
using recapweb.Notifications;
using Microsoft.AspNetCore.Hosting;
using MailKit.Search;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace recapweb.Controllers
{

    /// <summary>
    /// Logger and hosting environment go to RecapControllerBase; GetCustomerEngine reads the
    /// inherited _hostingEnvironment, which this class does not declare.
    /// </summary>
    [EnableCors]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    public class AuthenticationController : RecapControllerBase
    {

        /// <summary>
        /// Same logger instance handed to the base class, to both engines and used for this
        /// controller's own log lines.
        /// </summary>
        private readonly Interfaces.ILoggerManager log;
        /// <summary>
        /// DefaultConnection is the only connection string used; CustomerEngine and RoleEngine both
        /// receive it.
        /// </summary>
        private readonly ConnectionStrings _connectionStrings;
        /// <summary>
        /// MaxPasswordRetry and RetryWaitTime drive the lockout check in DoLogin; the whole object
        /// is also handed to CustomerEngine.
        /// </summary>
        private readonly ConfigurationSettings _configurationSettings;
        private readonly IConnectionStringManager _connectionStringManager;
        private readonly IFileHelper _fileHelper;

        private readonly IPushNotifications _pushNotifications;
        private readonly SmtpSettings _smtpSettings;
        /// <summary>
        /// Subject, key, Issuer and ClientId are read by GetBearerToken to build and sign tokens.
        /// </summary>
        private readonly Jwt _jwtSettings;

        public AuthenticationController(
                IOptions<ConnectionStrings> connectionStrings,
                IOptions<ConfigurationSettings> configurationSettings,
                Interfaces.ILoggerManager logger,
                Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment,
                IConnectionStringManager connectionStringManager,
                IFileHelper fileHelper,
                IPushNotifications pushNotifications,
                IOptions<SmtpSettings> smtpSettings,
                IOptions<Jwt> jwtSettings) : base(logger, hostingEnvironment)
        {
            // Options are unwrapped once here, so every action uses the values taken when this
            // controller instance was constructed.
            _connectionStrings = connectionStrings.Value;
            _configurationSettings = configurationSettings.Value;
            _connectionStringManager = connectionStringManager;
            _fileHelper = fileHelper;
            log = logger;

            _pushNotifications = pushNotifications;
            _smtpSettings = smtpSettings.Value;
            _jwtSettings = jwtSettings.Value;

        }

        /// <summary>
        /// Touches no data: writes a debug line and returns a fixed two-element array.
        /// </summary>
        [EnableCors]
        [HttpGet]
        public ActionResult<IEnumerable<string>> Get()
        {
            log.Debug("Authentication Controller test");
            return new string[] { "user", "password" };
        }

        /// <summary>
        /// Logs a customer in from a mail address alone: it reads no password and keeps no
        /// failed-attempt count, but returns the same outLoginData shape as DoLogin, bearer token
        /// included.
        /// </summary>
        [EnableCors]
        [HttpPost("/api/authentication/facebook")]
        public Interfaces.outLoginData GetCustomerId(CustomerPrincipalMail cpm)
        {


            outLoginData result = new outLoginData();

            try
            {

                log.InfoFormat("AuthenticationController::GetCustomerId mail {0}", cpm.mail);

                // Only an exactly empty string is refused; unlike DoLogin, the mail is not trimmed
                // first, so a whitespace-only value goes on to the lookup.
                if (cpm.mail == "")
                {
                    log.WarnFormat("AuthenticationController::GetCustomerId invalid param");
                    result.ss.SetBadParameters();
                    return result;
                }

                using (CustomerEngine ce = GetCustomerEngine())
                {

                    Output<Customer> getCustomer = ce.GetCustomerByMail(cpm.mail);
                    ResultCode rc = getCustomer.ResultCode;
                    // The engine's own ResultCode, such as a not-found code, is passed straight
                    // through as errorCode with its message.
                    if (getCustomer.HasError)
                    {
                        log.InfoFormat("AuthenticationController::GetCustomerId get cistomer failed: {0}", rc);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)rc;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(rc);
                        return result;
                    }

                    Customer customer = getCustomer.Data;

                    // Deleted accounts are refused outright here; there is no 30-day restore path
                    // like the one in DoLogin.
                    if (customer.status == (int)CustomerStatus.delete)
                    {
                        log.InfoFormat("AuthenticationController::GetCustomerId account deleted: {0}", cpm.mail);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)ResultCode.InvalidUser;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.InvalidUser);
                        return result;
                    }

                    if (customer.status == (int)CustomerStatus.registered)
                    {
                        log.InfoFormat("AuthenticationController::GetCustomerId account {0} status: {1}", cpm.mail, customer.status);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)ResultCode.UserNotEnabled;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.UserNotEnabled);
                        return result;
                    }

                    using (RoleEngine re = new RoleEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager))
                    {
                        // A missing role only logs a warning; login continues and the ?. further
                        // down leaves roleDescription null when Data is null.
                        Output<CustomerRole> getRole = re.GetRole(customer.roleId);
                        if (getRole.HasError)
                        {
                            log.WarnFormat("AuthenticationController::GetCustomerId account {0} role {1} not found", cpm.mail, customer.roleId);
                        }

                        // UpdateFirstAccess receives only the id, so the firstaccess copied into
                        // the result below is the value loaded before this update.
                        ce.UpdateFirstAccess(customer.customerId);
                        result.ss.SetSuccess();
                        result.customerId = customer.customerId;
                        result.roleId = customer.roleId;
                        result.roleDescription = getRole.Data?.roleDescription;
                        result.name = customer.name;
                        result.lastName = customer.lastname;
                        result.firstaccess = customer.firstaccess;
                        // GetBearerToken rethrows on failure, so a signing error ends in the catch
                        // below as a generic-exception response.
                        result.token = GetBearerToken(customer);
                        // Mail is taken from the request here, whereas DoLogin asks the engine for
                        // the stored address.
                        if (customer.customerId > 0)
                        {
                            result.email = cpm.mail;
                        }
                        log.Info("AuthenticationController::GetCustomerId Fine login");

                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                // A fresh result object keeps fields already filled in the try block out of the
                // error response.
                outLoginData errorResult = new outLoginData();
                log.ErrorFormat("AuthenticationController::GetCustomerId failed. Rc: {0} - {1}", e.HResult, e.Message);
                errorResult.ss.SetGenericException();
                return errorResult;
            }


        }

        /// <summary>
        /// Checks, in order: input present, customer found, deleted-account window, registered
        /// status, lockout, password, optional restore, exact account name. Every outcome, failures
        /// included, is returned as HTTP 200 with the status in the body.
        /// </summary>
        [EnableCors]
        [HttpPost("/api/authentication/login")]
        [ActionName("login")]
        public IActionResult DoLogin([FromBody] inLoginData inData)
        {

            outLoginData result = new outLoginData();

            try
            {
                // retrieve user name and password from BODY

                log.Info("AuthenticationController::DoLogin invoked");

                // A null account or password throws on Trim and ends in the generic-exception
                // response.
                inData.account = inData.account.Trim();
                inData.password = inData.password.Trim();

                if (inData.account == "" || inData.password == "")
                {
                    log.InfoFormat("AuthenticationController::DoLogin bad parameters");
                    result.ss.SetBadParameters();
                    return Ok(result);
                }

                using (CustomerEngine ce = GetCustomerEngine())
                {

                    using (RoleEngine re = new RoleEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager))
                    {

 

                        // retrieve customer from database
                        log.Info("AuthenticationController::DoLogin: Esecuzione ce.GetCustomer(inData.account) : "+inData.account);
                        // The stored account must also equal the trimmed input exactly under the
                        // ordinal check further down; that check runs only after the password is
                        // verified.
                        Output<Customer> getCustomer = ce.GetCustomer(inData.account);
                        ResultCode rc = getCustomer.ResultCode;
                        if (getCustomer.HasError)
                        {
                            log.InfoFormat("AuthenticationController::DoLogin get cistomer failed: {0}", rc);
                            result.ss.executionStatus = false;
                            result.ss.errorCode = (int)rc;
                            result.ss.errorMessage = errorMsg_IT.GetMessage(rc);
                            return Ok(result);
                        }

                        Customer customer = getCustomer.Data;
                        // Set when a deleted Base-role account is still inside the restore window;
                        // the account is revived only after the password check passes.
                        bool restoreDeleted = false;

                        if (customer.status == (int)CustomerStatus.delete)
                        {

                            if (customer.roleId == (ulong)CustomerRoleId.Base)
                            {

                                DateTime adesso = DateTime.UtcNow.Date;

                                // Only date parts are compared, so time of day is ignored: with
                                // today as day D, a deletion dated D-30 through D qualifies, while
                                // D-31 or any later-than-today date does not.
                                if ( customer.dateDeleted.Value.Date >= adesso.AddDays(-30) && customer.dateDeleted.Value.Date <= adesso)
                                {
                                    restoreDeleted = true;
                                }
                            }

                            // Deleted accounts outside the window, or with any role other than
                            // Base, are refused as InvalidUser.
                            if (!restoreDeleted)
                            { 
                                log.InfoFormat("AuthenticationController::DoLogin account deleted: {0}", inData.account);
                                result.ss.executionStatus = false;
                                result.ss.errorCode = (int)ResultCode.InvalidUser;
                                result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.InvalidUser);
                                return Ok(result);
                            }

                           
                        }

                        if (customer.status == (int)CustomerStatus.registered)
                        {
                            log.InfoFormat("AuthenticationController::DoLogin account {0} status: {1}", inData.account, customer.status);
                            result.ss.executionStatus = false;
                            result.ss.errorCode = (int)ResultCode.UserNotEnabled;
                            result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.UserNotEnabled);
                            return Ok(result);
                        }

                        // Once the count reaches MaxPasswordRetry, attempts are refused until
                        // RetryWaitTime minutes have passed since failedLogin. Example with max 5
                        // and wait 15: fifth failure at 10:00, attempts before 10:15 refused; a
                        // wrong password after that raises the count to 6 and stamps a new time,
                        // locking again for 15 minutes.
                        if (customer.failedLoginCount >= _configurationSettings.MaxPasswordRetry)
                        {
                            var last = DateTime.Now;
                            var diff = last.Subtract(customer.failedLogin.Value);

                            if (diff.TotalMinutes < _configurationSettings.RetryWaitTime)
                            {
                                log.InfoFormat("AuthenticationController::DoLogin account {0} max failed password reached", inData.account);
                                result.ss.executionStatus = false;
                                result.ss.errorCode = (int)ResultCode.MaxPasswordRetry;
                                result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.MaxPasswordRetry);
                                return Ok(result);
                            }
                        }

                        // Both hashes are Base64-decoded to bytes and compared as hyphenated hex
                        // strings; a stored value that is not valid Base64 throws and ends in the
                        // generic-exception response.
                        string hash = Utilities.GetB64HashString(inData.password);
                        string convertedHash = BitConverter.ToString(Convert.FromBase64String(hash));
                        string convertedDB = BitConverter.ToString(Convert.FromBase64String(customer.passowrd));

                        bool bPassOK = (convertedHash == convertedDB);
                        if (bPassOK == false)
                        {
                            log.InfoFormat("AuthenticationController::DoLogin account {0} bad password", inData.account);
                            // The failure is written to the database before the response, and it
                            // feeds the lockout check on the next attempt.
                            customer.failedLoginCount++;
                            customer.failedLogin = DateTime.Now;
                            ce.UpdateFailedLogin(customer.customerId, customer.failedLoginCount, customer.failedLogin);
                            result.ss.executionStatus = false;
                            result.ss.errorCode = (int)ResultCode.BadPassword;
                            result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.BadPassword);
                            return Ok(result);
                        }

                        // Because of &&, SetNullDateDeleteCustomer runs only for a restorable
                        // account, after the password has matched; if it fails, the login is
                        // refused as InvalidUser.
                        if (restoreDeleted && ce.SetNullDateDeleteCustomer(customer.customerId) != ResultCode.Success)
                        {
                            log.InfoFormat("AuthenticationController::DoLogin account deleted: {0}", inData.account);
                            result.ss.executionStatus = false;
                            result.ss.errorCode = (int)ResultCode.InvalidUser;
                            result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.InvalidUser);
                            return Ok(result);
                        }

                        Output<CustomerRole> getRole = re.GetRole(customer.roleId);
                        if (getRole.HasError)
                        {
                            log.WarnFormat("AuthenticationController::DoLogin account {0} role {1} not found", inData.account, customer.roleId);
                        }


                        // Ordinal comparison is case-sensitive; a mismatch counts as a failed
                        // attempt just like a bad password.
                        if (customer.account.Equals(inData.account, StringComparison.Ordinal) == false)
                        {
                            log.WarnFormat("AuthenticationController::DoLogin account {0} bad name", inData.account);
                            customer.failedLoginCount++;
                            customer.failedLogin = DateTime.Now;
                            ce.UpdateFailedLogin(customer.customerId, customer.failedLoginCount, customer.failedLogin);
                            result.ss.executionStatus = false;
                            result.ss.errorCode = (int)ResultCode.InvalidUser;
                            result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.InvalidUser);
                            return Ok(result);
                        }

                        // Resets the counter to zero but keeps the last failure time; skipped when
                        // there is nothing to reset.
                        if (customer.failedLoginCount > 0)
                        {
                            ce.UpdateFailedLogin(customer.customerId, 0, customer.failedLogin);
                        }
                        ce.UpdateFirstAccess(customer.customerId);
                        result.ss.SetSuccess();
                        result.customerId = customer.customerId;

                        result.roleId = customer.roleId;
                        result.roleDescription = getRole.Data?.roleDescription;
                        result.name = customer.name;
                        result.lastName = customer.lastname;
                        result.firstaccess = customer.firstaccess;
                        result.token = GetBearerToken(customer);
                        if (customer.customerId > 0)
                        {
                            // Mail is only looked up for positive customer ids.
                            result.email = ce.GetCustomerEmail(customer.customerId);
                        }

                        log.Info("AuthenticationController::DoLogin Fine");
                        return Ok(result);
                    }


                }

            }
            catch (Exception e)
            {
                // A fresh result object keeps fields already filled in the try block out of the
                // error response.
                outLoginData errorResult = new outLoginData();
                log.ErrorFormat("AuthenticationController::DoLogin failed. Rc: {0} - {1}", e.HResult, e.Message);
                errorResult.ss.SetGenericException();
                return Ok(errorResult);
            }
        }

        /// <summary>
        /// Validates and trims the input, rejects taken accounts or mail addresses, creates the
        /// customer and returns a login-shaped result with an smid value but no bearer token.
        /// </summary>
        [EnableCors]
        [HttpPost("/api/authentication/register")]
        [ActionName("register")]
        public outLoginData CustomerRegistration([FromBody] inRegistrationData inData)
        {
            log.InfoFormat("AuthenticationController::CustomerRegistration invoked");

            outLoginData result = new outLoginData();

            try
            {
                // Host header value, passed to SmidEncoder.GenerateCookie together with the
                // account.
                string hostname = Request.Host.Value;

                using (CustomerEngine ce = GetCustomerEngine())
                {

                    // All five fields are trimmed; any of them being null throws and ends in the
                    // generic-exception response.
                    inData.account = inData.account.Trim();
                    inData.password = inData.password.Trim();
                    inData.name = inData.name.Trim();
                    inData.lastname = inData.lastname.Trim();
                    inData.description = inData.description.Trim();

                    // After trimming, any remaining space character rejects the account; only ' '
                    // is tested, not other whitespace.
                    if (inData.account.Contains(' '))
                    {
                        log.WarnFormat("AuthenticationController::CustomerRegistration Account {0} cannot contain the space character", inData.account);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)ResultCode.AccountSpaceCharacter;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.AccountSpaceCharacter);
                        return result;
                    }


                    // verifica se username e' gia' utilizzato
                    ResultCode rc = ce.CustomerAccountExist(inData.account);
                    // Any code other than UserNotFound, including a lookup error, is reported as
                    // AccountAlreadyExist.
                    if (rc != ResultCode.UserNotFound)
                    {
                        log.WarnFormat("AuthenticationController::CustomerRegistration Account {0} already exist", inData.account);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)ResultCode.AccountAlreadyExist;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.AccountAlreadyExist);
                        return result;
                    }

                    // verifica se mail e' gia' utilizzata
                    string mailAddress = inData.mail.FirstOrDefault();
                    // Only the first address in mail is checked; an empty list gives null from
                    // FirstOrDefault, which is passed on to the engine.
                    ResultCode rcMail = ce.CustomerMailAddressExist(mailAddress);
                    if (rcMail != ResultCode.UserNotFound)
                    {
                        log.WarnFormat("AuthenticationController::CustomerRegistration Mail addresss {0} already exist", mailAddress);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)ResultCode.MailAddressAlreadyExist;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.MailAddressAlreadyExist);
                        return result;
                    }

                    // esegui registrazione
                    CustomerRegistrationResult crr = ce.GetCustomerRegistrationId(inData);
                    ulong customerId = crr.customerId;
                    // A nonzero result means registration failed; customerId is then left unused.
                    if (crr.result != 0)
                    {
                        log.WarnFormat("AuthenticationController::CustomerRegistration Account {0} registration failed", inData.account);
                        result.ss.executionStatus = false;
                        result.ss.errorCode = (int)ResultCode.RegistrationFailed;
                        result.ss.errorMessage = errorMsg_IT.GetMessage(ResultCode.RegistrationFailed);
                        return result;
                    }


                    using (RoleEngine re = new RoleEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager))
                    {
                        // Role comes from the request's roleId, not from the newly stored
                        // customer; a missing role only logs a warning.
                        Output<CustomerRole> getRole = re.GetRole(inData.roleId);
                        if (getRole.HasError)
                        {
                            log.WarnFormat("AuthenticationController::CustomerRegistration account {0} role {1} not found", inData.account, inData.roleId);
                        }

                        // No token or firstaccess is set here, unlike the login paths.
                        result.ss.SetSuccess();
                        result.customerId = customerId;
                        result.smid = SmidEncoder.GenerateCookie(inData.account, hostname);
                        result.roleId = inData.roleId;
                        result.roleDescription = getRole.Data?.roleDescription;
                        result.name = inData.name;
                        result.lastName = inData.lastname;
                        result.email = ce.GetCustomerEmail(customerId);

                        return result;
                    }
                }

            }
            catch (Exception e)
            {
                log.ErrorFormat("AuthenticationController::CustomerRegistration failed. Rc: {0} - {1}", e.HResult, e.Message);
                result.ss.SetGenericException();
                return result;
            }

        }

        /// <summary>
        /// Reads no configuration; returns a fixed version string.
        /// </summary>
        [EnableCors]
        [HttpGet("/api/authentication/apiversion")]
        [ActionName("apiversion")]

        public string GetApiVersion()
        {
            return "v.7";
        }

        /// <summary>
        /// Each call builds a new engine that the caller owns and disposes through its using block.
        /// </summary>
        private CustomerEngine GetCustomerEngine()
        {
            return new CustomerEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }

        /// <summary>
        /// Returns plain message strings, some containing a &lt;br&gt; tag, rather than
        /// outLoginData. Lookup failure, wrong code, failed update and exception all return the
        /// same failure text.
        /// </summary>
        [EnableCors]
        [HttpGet("/api/authentication/confirm/{id}/{activationcode}")]
        [ActionName("confirm")]
        public string ConfirmActivation(ulong id, string activationcode)
        {
            try
            {
                log.InfoFormat("AuthenticationController::confirm id {0}", id);

                using (CustomerEngine ce = GetCustomerEngine())
                {

                    Output<Customer> getCustomer = ce.GetCustomer(id);
                    if (getCustomer.HasError)
                    {
                        log.WarnFormat("AuthenticationController::confirm failed to get customer id {0}", id);
                        return "Attivazione fallita.<br>Contattare il servizo clienti.";
                    }

                    // Plain string inequality, so the code must match exactly, including case.
                    if (getCustomer.Data.activationCode != activationcode)
                    {
                        log.WarnFormat("AuthenticationController::confirm bad code customer id {0}", id);
                        return "Attivazione fallita.<br>Contattare il servizo clienti.";
                    }

                    // Confirmation runs only after both the lookup and the code check have passed.
                    ResultCode rc = ce.ConfirmRegistration(id);
                    if (rc == ResultCode.Success)
                    {
                        log.InfoFormat("AuthenticationController::confirm id {0} ACTIVATION SUCCESSFULL", id);
                        return "Attivazione eseguita con successo.";
                    }
                    else
                    {
                        log.WarnFormat("AuthenticationController::confirm id {0} update failed", id);
                        return "Attivazione fallita.<br>Contattare il servizo clienti.";
                    }
                }

            }
            catch (Exception e)
            {
                log.ErrorFormat("AuthenticationController::confirm failed. Rc: {0} - {1}", e.HResult, e.Message);
                return "Attivazione fallita.<br>Contattare il servizo clienti.";
            }
        }

        /// <summary>
        /// Builds a signed JWT with the configured subject, a random Jti, the issue time as epoch
        /// seconds, and the customer's name, last name, role id and customer id. Issuer and
        /// audience come from Issuer and ClientId, and the token expires one hour after creation in
        /// UTC.
        /// </summary>
        private string GetBearerToken(Customer c)
        {


            try
            {

                // Jti is a new GUID each call, so two tokens for the same customer never share it;
                // role holds the numeric roleId as text.
                var claims = new[]
               {
                    new Claim(JwtRegisteredClaimNames.Sub, _jwtSettings.Subject),
                    new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                    new Claim(JwtRegisteredClaimNames.Iat, EpochTime.GetIntDate(DateTime.UtcNow).ToString(), ClaimValueTypes.Integer64),
                    new Claim("name", c.name),
                    new Claim("lastname", c.lastname),
                    new Claim("role", c.roleId.ToString()),
                    new Claim("customerId", c.customerId.ToString())
                };

                // Key bytes are the UTF-8 encoding of the configured key string, used for
                // HMAC-SHA256 signing.
                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSettings.key));

                var signInCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

                var token = new JwtSecurityToken(
                    issuer: _jwtSettings.Issuer,
                    audience: _jwtSettings.ClientId,
                    claims: claims,
                    expires: DateTime.UtcNow.AddHours(1),
                    signingCredentials: signInCredentials);

                // Serialises the token to the compact header.payload.signature form returned to
                // the client.
                return new JwtSecurityTokenHandler().WriteToken(token);
            }
            catch (Exception e)
            {
                log.ErrorFormat("AuthenticationController::GetBearerToken failed. Rc: {0} - {1}", e.HResult, e.Message);
                // Rethrown after logging so the calling action's catch builds its
                // generic-exception response.
                throw;
            }
        }


        /// <summary>
        /// Only an authorized caller can reach this; the token comes from the push-notification
        /// service, and null is returned if it throws.
        /// </summary>
        [Authorize]
        [HttpGet("/api/authentication/accesstoken")]
        public string AccessToken()
        {
            try
            {
                return _pushNotifications.GetAccessToken();
            }
            catch (Exception e)
            {
                log.ErrorFormat("AuthenticationController::confirm failed. Rc: {0} - {1}", e.HResult, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Passes the logout data to DeleteCustomerDevice; ExecApi from the base class runs the
        /// lambda and receives the label string, and the engine is disposed when the lambda
        /// returns.
        /// </summary>
        [EnableCors]
        [HttpPost("/api/authentication/logout")]
        [ActionName("logout")]
        public ServiceStatus DoLogout([FromBody] inLogout inData)
        {
            return ExecApi(() =>
            {
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.DeleteCustomerDevice(inData);
                }

            }, "AuthenticationController.DoLogout");
        }
    }
}
