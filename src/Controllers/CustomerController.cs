/*
 * Exposes customer HTTP endpoints under /api routes, each of which builds a fresh CustomerEngine
 * through GetCustomerEngine and calls one or two engine methods inside a using block, so the
 * engine is disposed before the response leaves. Read endpoints turn the engine's Output into a
 * list or info object and record the outcome in its ss status. Write endpoints hand a delegate
 * that returns a ResultCode, plus an operation name, to the base class ExecApi. Most other actions
 * catch exceptions, log HResult and message, and return an object whose status is set to a generic
 * exception. The two password reset actions run a fixed chain of steps: optional admin check,
 * password generation, storage, customer and mail lookup, then mail sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using recapweb.Common;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models;
using recapweb.Models.DataBase;
using recapweb.Notifications;

namespace recapweb.Controllers
{
    /// <summary>
    /// Authorize applies to every action except those marked AllowAnonymous: the customer list,
    /// customer data, the mail-based password reset and the random customer list. Every
    /// HttpGet/HttpPost template here starts with a slash, so ASP.NET Core treats it as absolute
    /// and ignores the api/[controller] prefix when building the URL.
    /// </summary>
    [EnableCors]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    [Authorize]
    public class CustomerController : RecapControllerBase
    {
        //declaring LoggerManager
        public ILoggerManager log;

        /// <summary>
        /// Options values are read once in the constructor. DefaultConnection is the connection
        /// string given to every CustomerEngine.
        /// </summary>
        private readonly ConnectionStrings _connectionStrings;
        /// <summary>
        /// Passed to every engine. DisableSMID on this object also decides whether the two password
        /// reset actions check the caller for admin rights.
        /// </summary>
        private readonly ConfigurationSettings _configurationSettings;

        /// <summary>
        /// Used to build every engine, and read directly by MailHelper when the reset actions send
        /// the new password.
        /// </summary>
        private readonly SmtpSettings _smtpSettings;
        /// <summary>
        /// Kept only to be forwarded to each CustomerEngine built in GetCustomerEngine.
        /// </summary>
        private readonly IConnectionStringManager _connectionStringManager;

        /// <summary>
        /// Shared with each engine. UploadImageProfilo also calls it directly to write the decoded
        /// profile image before the engine runs.
        /// </summary>
        private readonly IFileHelper _fileHelper;
        /// <summary>
        /// Kept only to be forwarded to each CustomerEngine built in GetCustomerEngine.
        /// </summary>
        private readonly IPushNotifications _pushNotifications;

        /// <summary>
        /// Unwraps each IOptions once and stores the services. The logger and hosting environment
        /// also go to the RecapControllerBase constructor. After construction these fields are only
        /// read, mainly to build engines in GetCustomerEngine.
        /// </summary>
        public CustomerController(IOptions<ConnectionStrings> connectionStrings,
                                  IOptions<ConfigurationSettings> configurationSettings,
                                  IOptions<SmtpSettings> smtpSettings,
                                  ILoggerManager logger,
                                  IHostingEnvironment hostingEnvironment,
                                  IConnectionStringManager connectionStringManager,
                                  IFileHelper fileHelper,
                                  IPushNotifications pushNotifications) : base(logger, hostingEnvironment)
        {
            _connectionStrings = connectionStrings.Value;
            _configurationSettings = configurationSettings.Value;
            _smtpSettings = smtpSettings.Value;
            log = logger;

            _connectionStringManager = connectionStringManager;

            _fileHelper = fileHelper;
            _pushNotifications = pushNotifications;
        }

        /// <summary>
        /// GetCustomers returns a list of customers.
        /// </summary>
        /// <param name="customerFilter"></param>
        /// <returns>CustomerList</returns>
        [ActionName("list")]
        [HttpPost("/api/customer/list")]
        [AllowAnonymous]
        public CustomerList GetCustomers(CustomerFilter customerFilter)
        {
            // The engine is created before the try, so an exception thrown while constructing it
            // escapes this action uncaught. The using still disposes the engine on each return
            // path inside the block.
            using (CustomerEngine ce = GetCustomerEngine())
            {
                try
                {
                    // customerFilter is dereferenced here. If it is null, the exception lands in
                    // the catch, which returns an empty list with a generic-exception status.
                    log.InfoFormat("CustomerController::GetCustomers filter: a:{0}, n:{1}, l{2}, r{3}, s{4}, c{5}", customerFilter.account,
                                                                                                                   customerFilter.name, 
                                                                                                                   customerFilter.lastName,
                                                                                                                   customerFilter.roleId,
                                                                                                                   customerFilter.status,
                                                                                                                   customerFilter.customerId);
                    Output<CustomerList> output = ce.GetCustomer(customerFilter);
                    // On error the engine's own Data object is returned marked as failed, not a
                    // fresh empty list.
                    if (output.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }

                    output.Data.ss.SetSuccess();

                    return output.Data;
                }
                catch (Exception ex)
                {
                    // A new list is built because output is scoped to the try block and may never
                    // have been assigned.
                    CustomerList cl = new CustomerList();
                    log.ErrorFormat("CustomerController::GetCustomers failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                    cl.ss.SetGenericException();
                    return cl;
                }
            }
        }

        [ActionName("CustomerData")]
        [HttpGet("/api/customer/{id}")]
        [EnableCors]
        [AllowAnonymous]
        public CustomerInfo GetCustomerData(ulong id)
        {
            try
            {
                log.InfoFormat("CustomerController::GetCustomerData: Start customerId:{0}", id);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // Engine lookup by the id taken from the route.
                    Output<CustomerInfo> output = ce.GetCustomerData(id);
                    if (output.HasError)
                    {
                        // On error Data is replaced by an empty CustomerInfo, so the caller
                        // receives only the failed status and no customer fields.
                        output.Data = new CustomerInfo();
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }

                    output.Data.ss.SetSuccess();
                    log.InfoFormat("CustomerController::GetCustomerData: End customerId:{0}", id);
                    // Blanks the passowrd field after the success status is set and before
                    // serialization, so the anonymous success response does not include the stored
                    // value.
                    output.Data.customer.passowrd = "";
                    return output.Data;
                }
            }
            catch (Exception ex)
            {
                CustomerInfo ci = new CustomerInfo();
                log.ErrorFormat("CustomerController::GetCustomerData failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                ci.ss.SetGenericException();
                return ci;
            }
        }

        [HttpPost("/api/customer/update")]
        public ServiceStatus UpdateCustomer(inUpdateCustomer customer)
        {
            // There is no try/catch here, unlike most neighbouring actions, so an exception from
            // the engine propagates to the framework's own handling.
            ServiceStatus serviceStatus = new ServiceStatus();
            log.InfoFormat("CustomerController::UpdateCustomer: customer:{0}", customer.customerId);
            using (CustomerEngine ce = GetCustomerEngine())
            {
                var rc = ce.UpdateCustomerData(customer);
                // Any result other than Success goes to SetKoAction unchanged, so the client sees
                // the engine's specific ResultCode.
                if (rc == ResultCode.Success)
                    serviceStatus.SetSuccess();
                else
                    serviceStatus.SetKoAction(rc);

                return serviceStatus;
            }
        }

        [HttpGet("/api/customer/delete/{id}")]
        public ServiceStatus DeleteCustomer(ulong id)
        {
            // The delegate returns the engine's ResultCode and the string names the operation for
            // ExecApi. Because the engine is built inside the delegate, it exists only while
            // ExecApi runs it.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::DeleteCustomer: customer:{0}", id);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.UpdateStatusDeletedCustomer(id);
                }
            }, "CustomerController.DeleteCustomer");
        }

        [HttpGet("/api/customer/delete/address/{id}/{addr}")]
        public ServiceStatus DeleteAddress(ulong id, ulong addr)
        {
            // Both ids come from the route: the customer id first, then the address id, passed to
            // the engine in that order.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::DeleteAddress: customer:{0}, addr: {1}", id, addr);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.DeleteAddress(id, addr);
                }
            }, "CustomerController.DeleteAddress");
        }

        [HttpGet("/api/customer/delete/mail/{id}/{mail}")]
        public ServiceStatus DeleteMail(ulong id, ulong mail)
        {
            // Same pattern as DeleteAddress, with the second route value identifying the mail
            // entry.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::DeleteMail: customer:{0}, mail: {1}", id, mail);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.DeleteMail(id, mail);
                }
            }, "CustomerController.DeleteMail");
        }

        [HttpGet("/api/customer/delete/phone/{id}/{phone}")]
        public ServiceStatus DeletePhone(ulong id, ulong phone)
        {
            // Same pattern as DeleteAddress, with the second route value identifying the phone
            // entry.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::DeletePhone: customer:{0}, phone: {1}", id, phone);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.DeletePhone(id, phone);
                }
            }, "CustomerController.DeletePhone");
        }

        /// <summary>
        /// resetpwd occorre essere admin per lanciare il servizio ResetPwd
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("/api/customer/admin/resetpwd/{id}")]
        public ServiceStatus ResetPwd(ulong id)
        {
            // One status object is filled and returned by every exit path, including the catch.
            ServiceStatus serviceStatus = new ServiceStatus();
            try
            {
                log.InfoFormat("CustomerController::ResetPwd: customer:{0}", id);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // When DisableSMID is true the admin check is skipped entirely, and any
                    // authenticated caller reaches the reset for the given id.
                    if (!_configurationSettings.DisableSMID)
                    {
                        string smartToken = HttpContext.Request.Headers["EX-RECAP-COOKIE"].ToString();
                        string decryptedCookie = SmidEncoder.Decrypt(smartToken);
                        // IndexOf finds the first "user=" and adding 5 skips its five characters,
                        // so "x;user=abc" yields "abc". If the marker is absent, IndexOf returns
                        // -1 and the substring starts at index 4.
                        var userInfo = decryptedCookie.Substring(decryptedCookie.IndexOf("user=") + 5);

                        if (!ce.IsAdmin(userInfo))
                        {
                            serviceStatus.SetKoAction(ResultCode.ActionNotAllowed);
                            return serviceStatus;
                        }
                    }

                    // The new password is generated and stored before the mail address and
                    // customer are looked up. A later failure therefore returns an error code
                    // after the stored password has already changed.
                    string password = PasswordGenerator.Generate();
                    var resultCode = ce.ResetPassword(id, password);

                    if (resultCode != ResultCode.Success)
                    {
                        // The engine's own code is replaced by PasswordResetFailed, unlike
                        // UpdateCustomer, which forwards the engine's code.
                        serviceStatus.SetKoAction(ResultCode.PasswordResetFailed);
                        return serviceStatus;
                    }

                    // Looks up the customer's mail entries by id. Only the first entry is used
                    // below.
                    var retMail = ce.GetMailAddress(id);
                    if (retMail.HasError)
                    {
                        serviceStatus.SetKoAction(ResultCode.BadMail);
                        return serviceStatus;
                    }

                    var retCust = ce.GetCustomer(id);
                    if (retCust.HasError)
                    {
                        serviceStatus.SetKoAction(ResultCode.UserNotFound);
                        return serviceStatus;
                    }

                    Customer customer = retCust.Data;
                    // Sends to the first mail entry. The template is formatted with the account as
                    // its first argument and the plain generated password as its second. SendMail
                    // reports failure through its return value, which becomes SendMailFailed.
                    if (!MailHelper.SendMail(log, _smtpSettings, retMail.Data[0].mail,
                            string.Format(MailTemplateMessage.PasswordResetMessage, customer.account, password),
                            MailTemplateMessage.PasswordResetSubject))
                    {
                        serviceStatus.SetKoAction(ResultCode.SendMailFailed);
                        return serviceStatus;
                    }
                    serviceStatus.SetSuccess();
                    return serviceStatus;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CustomerController::ResetPwd failed. Customer: {0}, Rc: {1} - {2}", id, ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                return serviceStatus;
            }
        }

        [HttpPost("/api/customer/admin/resetpwd")]
        [AllowAnonymous]
        public ServiceStatus ResetPwd(CustomerPrincipalMail cpm)
        {
            // Body-driven variant of the reset, reachable anonymously, that identifies the
            // customer by mail rather than by id.
            ServiceStatus serviceStatus = new ServiceStatus();
            try
            {
                log.InfoFormat("CustomerController::ResetPwd: customer:{0}", cpm.mail);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    if (!_configurationSettings.DisableSMID)
                    {
                        string smartToken = HttpContext.Request.Headers["EX-RECAP-COOKIE"].ToString();
                        string decryptedCookie = SmidEncoder.Decrypt(smartToken);
                        // Same header parsing as the id-based overload, with the same outcome when
                        // "user=" is missing.
                        var userInfo = decryptedCookie.Substring(decryptedCookie.IndexOf("user=") + 5);

                        if (!ce.IsAdmin(userInfo))
                        {
                            serviceStatus.SetKoAction(ResultCode.ActionNotAllowed);
                            return serviceStatus;
                        }
                    }

                    string password = PasswordGenerator.Generate();
                    // Uses the ResetPassword overload that takes the mail string. The password is
                    // again stored before the customer lookup and the mail send.
                    ResultCode resultCode = ce.ResetPassword(cpm.mail, password);

                    if (resultCode != ResultCode.Success)
                    {
                        serviceStatus.SetKoAction(ResultCode.PasswordResetFailed);
                        return serviceStatus;
                    }

                    // The customer is read by mail only after the reset. A lookup failure yields
                    // UserNotFound even though the password was already stored.
                    var retCust = ce.GetCustomerByMail(cpm.mail);
                    if (retCust.HasError)
                    {
                        serviceStatus.SetKoAction(ResultCode.UserNotFound);
                        return serviceStatus;
                    }

                    Customer customer = retCust.Data;
                    // Mails the address given in the request body rather than an address read back
                    // from storage.
                    if (!MailHelper.SendMail(log, _smtpSettings, cpm.mail,
                            string.Format(MailTemplateMessage.PasswordResetMessage, customer.account, password),
                            MailTemplateMessage.PasswordResetSubject))
                    {
                        serviceStatus.SetKoAction(ResultCode.SendMailFailed);
                        return serviceStatus;
                    }
                    serviceStatus.SetSuccess();
                    return serviceStatus;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CustomerController::ResetPwd failed. Customer: {0}, Rc: {1} - {2}", cpm.mail, ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                return serviceStatus;
            }
        }

        [ActionName("followersList")]
        [HttpGet("/api/customer/followersList/{customerId}")]
        public CustomerList FollowersList(ulong customerId)
        {
            // serviceStatus is kept apart from cl and is only assigned to cl.ss on the failure and
            // exception paths.
            ServiceStatus serviceStatus = new ServiceStatus();
            CustomerList cl = new CustomerList();
            try
            {
                log.InfoFormat("CustomerController::FollowersList: customerId:{0}", customerId);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    Output<CustomerList> output = ce.FollowersList(customerId);
                    if (output.HasError)
                    {
                        serviceStatus.SetOperationFailed();
                        cl.ss = serviceStatus;
                        return cl;
                    }
                    // A zero-length result is reported on the fresh cl, not the engine's object.
                    // Customers is set to null and only errorMessage is set, so clients receive
                    // null rather than an empty array when there are no entries.
                    if (output.Data.Customers.Count == 0)
                    {
                        cl.Customers = null;
                        cl.ss.errorMessage = "The list is Empty";
                        return cl;
                    }

                    // On success cl becomes the engine's list and is returned as the engine built
                    // it.
                    cl = output.Data;
                }
                serviceStatus.SetSuccess();
                return cl;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CustomerController::FollowersList failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                cl.ss = serviceStatus;
                return cl;
            }
        }

        [ActionName("followersListToMe")]
        [HttpGet("/api/customer/followersListToMe/{customerId}")]
        public CustomerList FollowersListToMe(ulong customerId)
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            // Same structure as FollowersList, differing only in the engine method called.
            CustomerList cl = new CustomerList();
            try
            {
                log.InfoFormat("CustomerController::FollowersListToMe: customerId:{0}", customerId);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    Output<CustomerList> output = ce.FollowersListToMe(customerId);
                    if (output.HasError)
                    {
                        serviceStatus.SetOperationFailed();
                        cl.ss = serviceStatus;
                        return cl;
                    }
                    // Zero results are handled as in FollowersList: Customers is null and the
                    // message is "The list is Empty".
                    if (output.Data.Customers.Count == 0)
                    {
                        cl.Customers = null;
                        cl.ss.errorMessage = "The list is Empty";
                        return cl;
                    }

                    cl = output.Data;
                }
                serviceStatus.SetSuccess();
                return cl;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CustomerController::FollowersListToMe failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                cl.ss = serviceStatus;
                return cl;
            }
        }

        [HttpPost("/api/recap/uploadimageprofilo")]
        public ServiceStatus UploadImageProfilo(inImageProfilo input)
        {
            return ExecApi(() =>
            {
                // These checks run inside the delegate, so the argument exceptions are raised
                // while ExecApi executes it, and ExecApi decides how they reach the client. A
                // customerId of 0 is rejected before any file is written.
                if (input == null)
                {
                    throw new ArgumentException(nameof(input));
                }
                if (input.customerId == 0)
                {
                    throw new ArgumentNullException(nameof(input.customerId), "Inserire un customerId maggiore di zero");
                }
                if (string.IsNullOrWhiteSpace(input.imgString64Base))
                {
                    throw new ArgumentNullException(nameof(input.imgString64Base));
                }

                // The file name is the customer id as text, so customer 42 gives "42". Every
                // upload by the same customer passes the same name and folder "CustomerFileImg" to
                // SaveImage.
                var fileName = input.customerId.ToString();

                string imageFile =
                    _fileHelper.SaveImage(input.imgString64Base, "CustomerFileImg", fileName);
                // An empty or whitespace path from SaveImage counts as failure and returns
                // GenericException without touching the database. Otherwise the saved file goes
                // through the ffmpeg resize before its path is stored.
                if (!string.IsNullOrWhiteSpace(imageFile))
                {
                    FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, imageFile, log);
                }
                else
                {
                    return ResultCode.GenericException;
                }

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // Stores the path returned by SaveImage against the customer and returns the
                    // engine's ResultCode to ExecApi.
                    return ce.UpdateImageProfilo(input.customerId, imageFile);
                }
            }, "CustomerController.UploadImageProfilo");
        }

        [ActionName("GetSportCategories")]
        [HttpGet("/api/customer/listSportCategories")]
        public async Task<List<SportCategories>> GetSportCategories()
        {
            // Starts as an empty list, so an engine exception still returns an empty list. The
            // failure is only logged, so callers cannot tell an error apart from having no
            // categories.
            List<SportCategories> listSportCat = new List<SportCategories>();

            using (CustomerEngine ce = GetCustomerEngine())
            {
                try
                {
                    // Awaited inside the using, so the engine is disposed only after the task
                    // completes.
                    listSportCat = await ce.GetListSportCategories();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("CustomerController::GetSportCategories failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                }

                return listSportCat;
            }
        }

        [ActionName("GetListSportCategories")]
        [HttpGet("/api/customer/listSportCategories/{customerId}")]
        public Output<List<SportCategories>> GetListSportCategories(ulong customerId)
        {
            // Pre-filled so the catch path returns a non-null Data list when the exception happens
            // before the engine result is assigned.
            Output<List<SportCategories>> output = new Output<List<SportCategories>>();
            output.Data = new List<SportCategories>();
            try
            {
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // output is replaced wholesale by the engine result, so on success Data is
                    // whatever the engine returned.
                    output = ce.GetListSportCategoriesById(customerId);
                    if (output.HasError)
                    {
                        // Any engine error is reported as RegistrationFailed, whatever code the
                        // engine set.
                        output.ResultCode = ResultCode.RegistrationFailed;
                        return output;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CustomerController::GetListSportCategories failed. idCustomer: {0}, Rc: {1} - {2}", customerId, ex.HResult, ex.Message);
                // Depending on where the throw happened, the output given GenericException here is
                // either the pre-filled one or the engine's.
                output.ResultCode = ResultCode.GenericException;
            }

            return output;
        }
        [HttpPost("/api/customer/subscribeSportCategories")]
        public ServiceStatus SubscribeSportCategories(CustomerSubscribeSportCategoriesIn customerSubscribeSportCategoriesIn)
        {
            // The customer and category ids both come from the request body. The engine's
            // ResultCode becomes the response status via ExecApi.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::SubscribeSportCategories: customer:{0}, category:{1}", customerSubscribeSportCategoriesIn.customerId, 
                                                                                                         customerSubscribeSportCategoriesIn.categoryId);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.Subscribe(customerSubscribeSportCategoriesIn.customerId, customerSubscribeSportCategoriesIn.categoryId);
                }
            }, "CustomerController.SubscribeSportCategories");
        }

        [HttpPost("/api/customer/unsubscribeSportCategories")]
        public ServiceStatus UnsubscribeSportCategories(CustomerSubscribeSportCategoriesIn customerSubscribeSportCategoriesIn)
        {
            // Mirror of SubscribeSportCategories, using the same input type and calling
            // UnSubscribe.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::UnSubscribeSportCategories: customer:{0}, category:{1}", customerSubscribeSportCategoriesIn.customerId, 
                                                                                                           customerSubscribeSportCategoriesIn.categoryId);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.UnSubscribe(customerSubscribeSportCategoriesIn.customerId, customerSubscribeSportCategoriesIn.categoryId);
                }
            }, "CustomerController.UnSubscribeSportCategories");
        }

        [HttpPost("/api/customer/subscribeCustomer")]
        public ServiceStatus SubscribeCustomer(CustomerSubscribeIn customerSubscribeIn)
        {
            // Passes customerId and followedCustomerId to the engine in that order.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::SubscribeCustomer: customer:{0}, followedCustomerId:{1}", customerSubscribeIn.customerId, 
                                                                                                         customerSubscribeIn.followedCustomerId);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.SubscribeCustomer(customerSubscribeIn.customerId, customerSubscribeIn.followedCustomerId);
                }
            }, "CustomerController.SubscribeCustomer");
        }

        [HttpPost("/api/customer/unsubscribeCustomer")]
        public ServiceStatus UnsubscribeCustomer(CustomerSubscribeIn customerSubscribeIn)
        {
            // Mirror of SubscribeCustomer, calling UnSubscribeCustomer with the same two ids.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::UnsubscribeCustomer: customer:{0}, followedCustomer:{1}", customerSubscribeIn.customerId, 
                                                                                                           customerSubscribeIn.followedCustomerId);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.UnSubscribeCustomer(customerSubscribeIn.customerId, customerSubscribeIn.followedCustomerId);
                }
            }, "CustomerController.UnSubscribeCustomer");
        }

        [HttpGet("/api/listCustomersFollowed/{customerId}")]
        public CustomerList GetListCustomerFollowed(ulong customerId)
        {
            try
            {
                log.InfoFormat("CustomerController::GetListCustomerFollowed: customer:{0}", customerId);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    Output<CustomerList> output = ce.GetListCustomerFollowedById(customerId);
                    if (output.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }
                    // Unlike FollowersList, the empty case edits the engine's own object.
                    // Customers becomes null, the message is set, and SetSuccess is not called.
                    if (output.Data.Customers.Count == 0)
                    {
                        output.Data.Customers = null;
                        output.Data.ss.errorMessage = "The list is Empty";
                        return output.Data;
                    }

                    output.Data.ss.SetSuccess();

                    return output.Data;
                }
            }
            catch (Exception ex)
            {
                CustomerList cl = new CustomerList();
                log.ErrorFormat("CustomerController::GetListCustomerFollowed failed customer:{0}. Rc: {1} - {2}", customerId, ex.HResult, ex.Message);
                cl.ss.SetGenericException();
                return cl;
            }
        }

        [HttpGet("/api/customer/listActivityCustomersFollowed/{customerId}")]
        public Output<CustomerListClipsFollowed> GetListActivityCustomerFollowed(ulong customerId)
        {
            // Data and both lists are created up front, so an early failure returns empty lists
            // rather than nulls.
            Output<CustomerListClipsFollowed> output = new Output<CustomerListClipsFollowed>();
            output.Data = new CustomerListClipsFollowed();
            output.Data.Customers = new List<CustomerInfoClipsFollowed>();
            output.Data.Hashtags = new List<HashtagInfoClipsFollowed>();
            try
            {
                log.InfoFormat("CustomerController::GetListCustomerFollowed: START customer:{0}", customerId);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    Output<CustomerListClipsFollowed> outCustomerListClipsFollowed = ce.GetActivityCustomerFollowedById(customerId);
                    if (outCustomerListClipsFollowed.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output;
                    }
                    // Customers is copied before the hashtag call. If that call then fails, the
                    // response carries a failed status with the customer list already filled.
                    output.Data.Customers = outCustomerListClipsFollowed.Data.Customers;
                    // Second query on the same engine instance for the same customer id.
                    Output<HashtagListClipsFollowed> outHashtagListClipsFollowed = ce.GetActivityHashtagFollowedById(customerId);
                    if (outHashtagListClipsFollowed.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output;
                    }
                    output.Data.Hashtags = outHashtagListClipsFollowed.Data.Hashtags;
                    output.Data.ss.SetSuccess();
                    log.InfoFormat("CustomerController::GetListCustomerFollowed: END customer:{0}", customerId);

                    return output;
                }
            }
            catch (Exception ex)
            {
                // The catch returns a new Output rather than the partly filled one built above.
                Output<CustomerListClipsFollowed> errorOutput = new Output<CustomerListClipsFollowed>();
                log.ErrorFormat("CustomerController::GetListCustomerFollowed failed customer:{0}. Rc: {1} - {2}", customerId, ex.HResult, ex.Message);
                errorOutput.Data.ss.SetGenericException();
                return errorOutput;
            }
        }

        [HttpGet("/api/listHashtagsFollowed/{customerId}")]
        public HashtagList GetListHashtagFollowed(ulong customerId)
        {
            try
            {
                log.InfoFormat("HashtagController::GetListHashtagFollowed: customer:{0}", customerId);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // There is no zero-length special case here, so an empty hashtag list is
                    // returned with a success status.
                    Output<HashtagList> output = ce.GetListHashtagFollowedById(customerId);
                    if (output.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }

                    output.Data.ss.SetSuccess();

                    return output.Data;
                }
            }
            catch (Exception ex)
            {
                HashtagList cl = new HashtagList();
                log.ErrorFormat("CustomerController::GetListHashtagFollowed failed customer:{0}. Rc: {1} - {2}", customerId, ex.HResult, ex.Message);
                cl.ss.SetGenericException();
                return cl;
            }
        }

        [HttpGet("/api/customer/listActivityHashtagsFollowed/{customerId}")]
        public Output<HashtagListClipsFollowed> GetListActivityHashtagsFollowed(ulong customerId)
        {
            // Data and Hashtags are created up front so the early failure path returns an empty
            // list rather than null.
            Output<HashtagListClipsFollowed> output = new Output<HashtagListClipsFollowed>();
            output.Data = new HashtagListClipsFollowed();
            output.Data.Hashtags = new List<HashtagInfoClipsFollowed>();
            try
            {
                log.InfoFormat("HashtagController::GetListActivityHashtagsFollowed: START customerId:{0}", customerId);

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    Output<HashtagListClipsFollowed> outHashtagListClipsFollowed = ce.GetActivityHashtagFollowedById(customerId);
                    if (outHashtagListClipsFollowed.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output;
                    }
                    // Only the Hashtags list is copied, and ss keeps the state it had when
                    // constructed.
                    output.Data.Hashtags = outHashtagListClipsFollowed.Data.Hashtags;
                }
            }
            catch (Exception ex)
            {
                Output<HashtagListClipsFollowed> errorOutput = new Output<HashtagListClipsFollowed>();
                log.ErrorFormat("HashtagController::GetListActivityHashtagsFollowed failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                errorOutput.Data.ss.SetGenericException();
                return errorOutput;
            }

            // Reached only on the success path, since the failure and exception paths return
            // earlier.
            log.InfoFormat("HashtagController::GetListActivityHashtagsFollowed: END customerId:{0}", customerId);
            return output;
        }
        [HttpPost("/api/customer/likeClip")]
        public ServiceStatus LikeClip(CustomerLikeClipIn customerLikeClipIn)
        {
            // The whole body object goes to the engine; only customerId and clipId are read here,
            // for logging.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::LikeClip: customer:{0}, recap:{1}", customerLikeClipIn.customerId, customerLikeClipIn.clipId);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.LikeClip(customerLikeClipIn);
                }
            }, "CustomerController.LikeClip");
        }

        [HttpPost("/api/customer/unLikeClip")]
        public ServiceStatus UnLikeClip(CustomerLikeClipIn customerLikeClipIn)
        {
            // Reverses LikeClip, with the same input type passed whole to the engine.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::UnLikeClip: customer:{0}, recap:{1}", customerLikeClipIn.customerId, customerLikeClipIn.clipId);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.UnLikeClip(customerLikeClipIn);
                }
            }, "CustomerController.UnLikeClip");
        }

        [AllowAnonymous]
        [HttpGet("/api/customer/randomListCustomers")]
        public CustomerList GetRandomListCustomers()
        {
            // The engine is created outside the try, as in GetCustomers, so a constructor
            // exception is not caught here.
            using (CustomerEngine ce = GetCustomerEngine())
            {
                try
                {
                    log.InfoFormat("CustomerController::GetListRandomCustomers inizio.");

                    Output<CustomerList> output = ce.GetRandomListCustomers();
                    if (output.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }

                    output.Data.ss.SetSuccess();

                    return output.Data;
                }
                catch (Exception ex)
                {
                    CustomerList cl = new CustomerList();
                    log.ErrorFormat("CustomerController::GetRandomListCustomers failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                    cl.ss.SetGenericException();
                    return cl;
                }
            }
        }

        /// <summary>
        /// testFfmpeg serve solo per testare build per il servizio ffmpeg sul server
        /// </summary>
        /// <returns></returns>
        [EnableCors]
        [HttpGet("/api/customer/testFfmpeg")]
        public string GetTestFfmpeg(string VideoPath)
        {
            // Diagnostic action that reports what the ffmpeg helper returns on the server.
            log.Info("Init Ffmpeg test");
            try
            {
                string videoPath = Path.Combine(_hostingEnvironment.ContentRootPath, "RecapClipFile", "test.mp4");
                log.Info(videoPath);

                // The duration is read through the helper from the content root and the VideoPath
                // argument.
                string duration = FfmpegHelper.GetDuration(_hostingEnvironment.ContentRootPath, VideoPath);

                // Strips trailing carriage returns and line feeds, so "12.5\r\n" becomes "12.5".
                return duration.TrimEnd('\r', '\n');
            }
            catch (Exception ex)
            {
                log.Info($"<-----Exception in ffmpeg test: Message: {ex.Message} , StackTrace: {ex.StackTrace}---->");
                // Exceptions are logged at Info level with the stack trace, and the caller gets an
                // empty string.
                return string.Empty;
            }
        }

        /// <summary>
        /// ImageResizeFfmpeg serve solo per testare build per il servizio ffmpeg sul server
        /// </summary>
        /// <param name="imagePath">Example: /var/crash/Image/CustomerFileImg/customerId.png</param>
        /// <returns></returns>
        [EnableCors]
        [HttpPost("/api/customer/imageResizeFfmpeg")]
        public string ImageResizeFfmpeg(string imagePath)
        {
            log.Info("Init Ffmpeg test");
            try
            {
                log.Info($"Root path -- {_hostingEnvironment.ContentRootPath} imagePath -- {imagePath}");

                // The imagePath from the request goes, with the content root, straight to the same
                // resize helper that UploadImageProfilo uses. Any exception yields "failed".
                FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, imagePath, log);
                log.Info("End Ffmpeg test success");
                return "success";
            }
            catch (Exception ex)
            {
                log.Info($"<-----Exception in ffmpeg test: Message: {ex.Message} , StackTrace: {ex.StackTrace}---->");
                return "failed";
            }
        }

        /// <summary>
        /// VideoResizeFfmpeg serve solo per testare build per il servizio ffmpeg sul server
        /// </summary>
        /// <param name="videoPath"></param>
        /// <returns></returns>
        [EnableCors]
        [HttpPost("/api/customer/videoResizeFfmpeg")]
        public string VideoResizeFfmpeg(string videoPath)
        {
            log.Info("Init Ffmpeg test");
            try
            {
                double videoDuration = 0;
                log.Info($"Root path -- {_hostingEnvironment.ContentRootPath} videoPath -- {videoPath}");
                // videoDuration starts at 0 and is passed by reference for the helper to write
                // into. Only success or failure reaches the caller.
                FfmpegHelper.ResizeVideoFfmpeg(_hostingEnvironment.ContentRootPath, videoPath, log, ref videoDuration);
                log.Info("End Ffmpeg test success");
                return "success";
            }
            catch (Exception ex)
            {
                log.Info($"<-----Exception in ffmpeg test: Message: {ex.Message} , StackTrace: {ex.StackTrace}---->");
                return "failed";
            }
        }

        [HttpPost("/api/customer/refreshToken")]
        public ServiceStatus RefreshToken(inRefreshToken refreshToken)
        {
            return ExecApi(() =>
            {
                // The whole inRefreshToken object goes to the engine, and its ResultCode becomes
                // the status through ExecApi.
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.UpdateCustomerToken(refreshToken);
                }
            }, "CustomerController.RefreshToken");
        }

        /// <summary>
        /// Every engine-backed action in this class obtains its engine here. Each call builds a new
        /// engine on DefaultConnection with the shared services, and callers wrap it in using, so
        /// one engine serves one action call or one ExecApi delegate run.
        /// </summary>
        private CustomerEngine GetCustomerEngine()
        {
            return new CustomerEngine(_connectionStrings.DefaultConnection,
                                      log,
                                      _connectionStringManager,
                                      _fileHelper,
                                      _pushNotifications,
                                      _smtpSettings,
                                      _configurationSettings,
                                      _hostingEnvironment);
        }

        [EnableCors]
        [HttpPost("/api/customer/status/{customerId}/{statusid}")]
        public ServiceStatus SetCustomerStatus(ulong customerId, int statusid)
        {
            // On success this object is returned as constructed, with no SetSuccess call. Only
            // executionStatus is changed, on failure.
            ServiceStatus serviceStatus = new ServiceStatus();

            try
            {
                log.InfoFormat("CustomerController::SetCustomerStatus customerId:{0}, status {1}", customerId, statusid);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // statusid is an int taken straight from the route and passed to the engine as
                    // is.
                    var rc = ce.SetCustomerStatus(customerId, statusid);
                    if (rc != ResultCode.Success)
                    {
                        log.InfoFormat("CustomerController::SetCustomerStatus customerId:{0} set status failed.", customerId);
                        serviceStatus.executionStatus = false;
                    }
                }
                return serviceStatus;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CustomerController::SetCustomerStatus generic exception. HR {0}-{1}", ex.HResult, ex.Message);
                // The exception path returns a new status with executionStatus false, the same
                // flag the failure path clears.
                return new ServiceStatus { executionStatus = false };
            }
        }

        [ActionName("CreateSportCategories")]
        [HttpPost("/api/customer/createSportCategories")]
        public ServiceStatus CreateSportCategories(SportCategories  sportCategories)
        {
            // Only categoryDescription is read from the body and passed to CreateSportCategories.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::SubscribeSportCategories: sportCategories.categoryDescription:{0}", sportCategories.categoryDescription);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return  ce.CreateSportCategories(sportCategories.categoryDescription);
                }
            }, "CustomerController.SubscribeSportCategories");
        }

        [HttpGet("/api/customer/deleteSportCategory/{id}")]
        public ServiceStatus DeleteSportCategory(ulong id)
        {
            // The category id comes from the route and is passed straight to
            // DeleteSportCategories.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::DeleteSportCategory: sportCat:{0}", id);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.DeleteSportCategories(id);
                }
            }, "CustomerController.DeleteCustomer");
        }

        [HttpPost("/api/customer/modifycategory")]
        public ServiceStatus UpdateSportCategory(inCategoryUpdate icu)
        {
            // Passes the category id and the new description from the body to
            // ChangeCategoryDescription.
            return ExecApi(() =>
            {
                log.InfoFormat("CustomerController::UpdateSportCategory: sportCat:{0}", icu.id);
                using (CustomerEngine ce = GetCustomerEngine())
                {
                    return ce.ChangeCategoryDescription(icu.id, icu.description);
                }
            }, "CustomerController.DeleteCustomer");
        }

        /// <summary>
        /// Returns plain HTTP results instead of a ServiceStatus: 400 for empty fields, 500 for
        /// every failure including a wrong old password, and 200 on success.
        /// </summary>
        [HttpPost("/api/customer/password/change")]
        public IActionResult CustomerChangePassword(CustomerChangePassword ccp)
        {
            try
            {
                // Only empty strings produce 400. The three fields are compared with "" and
                // nothing else.
                if (ccp.newpwd == "" || ccp.account == "" || ccp.oldpwd == "")
                {
                    return BadRequest();
                }

                using (CustomerEngine ce = GetCustomerEngine())
                {
                    // The customer is read by account. Its stored hash and status drive the checks
                    // below.
                    Output<Customer> getCustomer = ce.GetCustomer(ccp.account);
                    if (getCustomer.HasError)
                    {
                        log.InfoFormat("AuthenticationController::CustomerChangePassword failed: {0}", getCustomer.ResultCode);
                        return StatusCode(StatusCodes.Status500InternalServerError);
                    }

                    // Customers with the delete status or the registered status are refused with
                    // 500. Any other status proceeds to the password check.
                    if (getCustomer.Data.status == (int)CustomerStatus.delete)
                    {
                        log.InfoFormat("AuthenticationController::CustomerChangePassword account deleted: {0}", ccp.account);
                        return StatusCode(StatusCodes.Status500InternalServerError);
                    }
                    else if (getCustomer.Data.status == (int)CustomerStatus.registered)
                    {
                        log.InfoFormat("AuthenticationController::CustomerChangePassword account {0} status: {1}", ccp.account, getCustomer.Data.status);
                        return StatusCode(StatusCodes.Status500InternalServerError);
                    }

                    //use old b64 version for compatibility database
                    string oldpwd = Utilities.GetB64HashString(ccp.oldpwd);
                    // Both the hash of the supplied old password and the stored passowrd are
                    // base64-decoded and rendered by BitConverter.ToString as dash-separated hex,
                    // so bytes 0x0A,0xFF become "0A-FF", and the two strings are compared. A
                    // stored value that is not valid base64 throws FormatException and ends in the
                    // catch's 500.
                    var oldpwdToCompare = BitConverter.ToString(Convert.FromBase64String(oldpwd));
                    var customerOldPwdToCompare = BitConverter.ToString(Convert.FromBase64String(getCustomer.Data.passowrd));
                    if (oldpwdToCompare != customerOldPwdToCompare)
                    {
                        log.InfoFormat("AuthenticationController::CustomerChangePassword account {0} bad password", ccp.account);
                        return StatusCode(StatusCodes.Status500InternalServerError);
                    }

                    //use b64 version for compatibility database
                    string newpwd = Utilities.GetB64HashString(ccp.newpwd);
                    // The new password is stored in the same base64 hash form, keyed by account. A
                    // non-success result becomes 500.
                    if (ce.UpdateCustomerPwd(ccp.account, newpwd) != ResultCode.Success)
                    {
                        log.InfoFormat("AuthenticationController::CustomerChangePassword account {0} failed to update password", ccp.account);
                        return StatusCode(StatusCodes.Status500InternalServerError);
                    }
                }

                return Ok();
            }
            catch (Exception ex)
            {
                // Exceptions are logged at Info level and mapped to 500, the same code the
                // explicit failures use.
                log.InfoFormat("AuthenticationController::CustomerChangePassword generic exception: {0}-{1}", ex.HResult, ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }
    }
}
