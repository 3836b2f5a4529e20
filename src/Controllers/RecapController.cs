/*
 * ASP.NET Core controller that exposes recap operations over JSON: creating, updating and deleting
 * recaps, listing them, managing their clips and cover, subscribing to them, and sending
 * notifications for live recaps. Each action builds a new RecapEngine, CustomerEngine,
 * UtilityEngine or ClipEngine from the same injected settings and services, and disposes it with a
 * using block when the action ends. Errors mostly come back inside the response body, as a status
 * object set to operation failed, bad parameters or generic exception, rather than as an HTTP
 * error code. Some actions catch exceptions themselves; others pass a lambda and a label to
 * ExecApi from the base class. The controller holds no state between calls beyond the
 * configuration read in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using recapweb.Common;
using recapweb.Helper;
using recapweb.Interfaces;
using System.Net.Http;
using System.IO;
using recapweb.Models;
using recapweb.Models.DataBase;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Newtonsoft.Json;
using recapweb.Notifications;

namespace recapweb.Controllers
{
    [EnableCors]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    public class RecapController : RecapControllerBase
    {
        //Global
        private Interfaces.ILoggerManager log;

        /// <summary>
        /// Only DefaultConnection is read from this object, as the connection string handed to
        /// every engine the factory methods below create.
        /// </summary>
        private readonly ConnectionStrings _connectionStrings;
        /// <summary>
        /// Passed whole to every engine; the clip limit is also copied out of it into
        /// maxClipAllowedForRecap.
        /// </summary>
        private readonly ConfigurationSettings _configurationSettings;
        private readonly SmtpSettings _smtpSettings;
        private readonly IConnectionStringManager _connectionStringManager;
        private readonly IPushNotifications _pushNotifications;

        /// <summary>
        /// Shared with every engine and used directly by UploadCover to write the cover image.
        /// </summary>
        private readonly IFileHelper _fileHelper;   
        /// <summary>
        /// Upper bound that AddClip checks against the current clip count; read once in the
        /// constructor, so a configuration change is not seen by an instance that already exists.
        /// </summary>
        int maxClipAllowedForRecap;

        /// <summary>
        /// Unwraps each IOptions value once and keeps the plain settings objects; the hosting
        /// environment goes to the base class, and the engine factories and the ffmpeg calls read
        /// it back as _hostingEnvironment.
        /// </summary>
        public RecapController(IOptions<ConnectionStrings> connectionStrings, 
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
            _connectionStringManager = connectionStringManager;
            maxClipAllowedForRecap = configurationSettings.Value.MaxClipAllowedForRecap;
            log = logger;
            _fileHelper = fileHelper;
            _pushNotifications = pushNotifications;
        }

        //API/recap
        [Authorize]
        [HttpPost("/api/recap/create")]
        public outCreationalRecap Create(inCreationalRecap inCreationalRecap)
        {
            // Creates a recap and returns its new id in outCreationalRecap. When liveStartDate is
            // set, the recap is live, so the customer is loaded first. If that lookup fails the
            // result is operation failed, and a customer whose role is Base gets bad parameters;
            // in both cases nothing is created. After a successful create of a live recap,
            // followers are notified. A failed notification is only logged, and the create still
            // reports success with the new id.
            var output = new outCreationalRecap();
            try
            {
                log.InfoFormat("RecapController::Create: recap:{0}", inCreationalRecap.recapDescription);
                string customerAccount = "";
                if(inCreationalRecap.liveStartDate != null)
                {
                    // The customer engine is disposed before the recap engine is created, so the
                    // two engines are never open together.
                    using (var customerEngine = GetCustomerEngine())
                    {
                        var customer = customerEngine.GetCustomer(inCreationalRecap.customerId);
                        if (customer.HasError)
                        {
                            log.WarnFormat("RecapController::Create failed to get customer {0}", inCreationalRecap.customerId);
                            output.ss.SetOperationFailed();
                            return output;
                            
                        }
                        customerAccount = customer.Data.account;
                        if (customer.Data.roleId == (ulong)CustomerRoleId.Base)
                        {
                            log.WarnFormat("RecapController::Create customer {0} is standard, not allowed for live recap", inCreationalRecap.customerId);
                            output.ss.SetBadParameters();
                            return output;

                        }
                    }
                }
                using (var engine = GetRecapEngine())
                {
                    
                    // A null id means the engine did not create the recap, which leads to
                    // operation failed below.
                    var recapId = engine.Create(inCreationalRecap);
                    if (recapId.HasValue)
                    {
                        
                        if (inCreationalRecap.liveStartDate != null)
                        {
                            
                            
                            // Runs only once the recap exists, because the notification needs the
                            // new recapId.
                            var result = engine.PushNotificationToFollowersForJaldeTro(inCreationalRecap.customerId, inCreationalRecap.recapTitle, recapId.Value);

                            if (result != ResultCode.Success)
                            {
                                log.Warn("RecapController::Create failed to send notification");
                            }
                        }
                        output.recapId = recapId.Value;
                        output.ss.SetSuccess();
                    }
                    else
                    {
                        output.ss.SetOperationFailed();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, including one from the customer lookup, ends here; output.recapId
                // is left at its default and the status becomes generic exception.
                log.ErrorFormat("RecapController::Create failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                output.ss.SetGenericException();
            }
            return output;
        }

        /// <summary>
        /// Passes the update straight to the engine inside ExecApi, which receives the engine
        /// result and the label used for this call.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/update")]
        public ServiceStatus Update(inUpdatingRecap inUpdatingRecap)
        {
            return ExecApi(() =>
            {
                log.InfoFormat("RecapController::Update: recap:{0}", inUpdatingRecap.recapId);
                using (var engine = GetRecapEngine())
                {
                    return engine.Update(inUpdatingRecap);
                }
            }, "RecapController.Update");
        }


        /// <summary>
        /// Deletes a recap by id. Unlike the other write actions there is no try/catch here, so an
        /// exception from the engine leaves this action instead of becoming a status.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/delete/{id}")]
        public ServiceStatus Delete(ulong id)
        {
            log.InfoFormat("RecapController::Delete: recap:{0}", id);
            var serviceStatus = new ServiceStatus();
            // Starts as Success so that the freshly built ServiceStatus is returned untouched when
            // the engine succeeds; SetSuccess is never called on that path.
            var rc = ResultCode.Success;
            using (var engine = GetRecapEngine())
            {
                rc =engine.Delete(id);
            }
            if (rc != ResultCode.Success)
            {
                // Passes the engine's result code into the status, so the caller sees which code
                // the engine returned, not just that it failed.
                serviceStatus.SetServiceStatus(false, rc);
            }
            return serviceStatus;
        }
        /// <summary>
        /// Lists recaps matching the filter. On an engine error the status is set on the engine's
        /// own Data object, so the method expects Data to be non-null even then; if it were null,
        /// the resulting exception is caught below and a new empty RecapList with a generic
        /// exception status is returned.
        /// </summary>
        [Authorize]
        [ActionName("list")]
        [HttpPost("/api/recap/list")]
        public RecapList GetRecaps(RecapFilter recapFilter)
        {
            using (var engine = GetRecapEngine())
            {
                try
                {
                    // The value logged as account is the filter's customerId.
                    log.InfoFormat("RecapController::GetRecaps filter: account:{0}, name:{1}, id{2}", recapFilter.customerId, recapFilter.recapDescription, recapFilter.recapId);
                    var output = engine.GetListByFilter(recapFilter);
                    if (output.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }
                    output.Data.ss.SetSuccess();
                    return output.Data;
                }
                catch (System.Exception ex)
                {
                    var outputListException = new RecapList();
                    log.ErrorFormat("RecapController::GetRecaps failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                    outputListException.ss.SetGenericException();
                    return outputListException;
                }
            }
        }
        /// <summary>
        /// Open to anonymous callers. Returns the recaps of one customer by wrapping the id in a
        /// RecapsCustomerPaginate whose other fields keep their default values, so whatever page
        /// the engine picks for those defaults is returned.
        /// </summary>
        [ActionName("customerList")]
        [HttpPost("/api/recap/customerList/{id}")]
        [AllowAnonymous]
        public RecapListInfo GetCustomerRecaps(ulong id)
        {
            using (var engine = GetRecapEngine())
            {
                try
                {
                    log.InfoFormat("RecapController::GetCustomerRecaps filter: idCustomer:{0}", id);

                    var output = engine.GetRecaps(new RecapsCustomerPaginate { customerId = id });
                    if (output.HasError)
                    {
                        // On an engine error a new empty list is returned, so the engine's partial
                        // Data is discarded rather than passed back.
                        var outputListException = new RecapListInfo();
                        outputListException.ss.SetOperationFailed();
                        return outputListException;
                    }
                    output.Data.ss.SetSuccess();
                    return output.Data;
                }
                catch (System.Exception ex)
                {
                    var outputListException = new RecapListInfo();
                    log.ErrorFormat("RecapController::GetCustomerRecaps error Rc: {0} - {1}", ex.HResult, ex.Message);
                    outputListException.ss.SetGenericException();
                    return outputListException;
                }
            }
        }

        /// <summary>
        /// Paginated form of GetCustomerRecaps for anonymous callers. The requested page is fetched
        /// first, then the customer's always-visible recaps are put in front of it.
        /// </summary>
        [ActionName("customerList")]
        [HttpPost("/api/recap/customerList")]
        [AllowAnonymous]
        public RecapListInfo GetCustomerRecapsPaginate(RecapsCustomerPaginate input)
        {
            using (var engine = GetRecapEngine())
            {
                try
                {
                    log.InfoFormat("RecapController::GetCustomerRecapsPaginate filter: idCustomer:{0}", input.customerId);

                    var output = engine.GetRecaps(input);
                    if (output.HasError)
                    {
                        var outputListException = new RecapListInfo();
                        outputListException.ss.SetOperationFailed();
                        return outputListException;
                    }
                    // This lookup uses only customerId and not the paging fields, so the same
                    // always-visible entries are added to every page the caller asks for.
                    var outputAlwaysVisible = engine.GetRecapVisibleAlways(input.customerId);
                    // Inserting at index 0 keeps the always-visible recaps first. For example, a
                    // page of [r5, r6] with always-visible [r1] is returned as [r1, r5, r6].
                    output.Data.entities.InsertRange(0, outputAlwaysVisible.Data.entities);
                    output.Data.ss.SetSuccess();
                    return output.Data;
                }
                catch (System.Exception ex)
                {
                    var outputListException = new RecapListInfo();
                    log.ErrorFormat("RecapController::GetCustomerRecapsPaginate error Rc: {0} - {1}", ex.HResult, ex.Message);
                    outputListException.ss.SetGenericException();
                    return outputListException;
                }
            }
        }
        /// <summary>
        /// Returns one recap's data to anonymous callers, loading it with the second GetRecapData
        /// argument set to true. On an engine error the status is set on the engine's Data object
        /// and that object is returned.
        /// </summary>
        [HttpGet("/api/recap/{id}")]
        [ActionName("RecapData")]
        [AllowAnonymous]
        public RecapInfo GetRecapData(ulong id)
        {
            try
            {
                log.InfoFormat("RecapController::GetRecapData: Start recapId:{0}", id);
                using (var engine = GetRecapEngine())
                {
                    var recapData = engine.GetRecapData(id, true);
                    if (recapData.HasError)
                    {
                        recapData.Data.ss.SetOperationFailed();
                        return recapData.Data;
                    }
                    
                    recapData.Data.ss.SetSuccess();
                    log.InfoFormat("RecapController::GetRecapData: END recapId:{0}", id);
                    return recapData.Data;
                }
            }
            catch (Exception ex)
            {
                var outputException = new RecapInfo();
                log.ErrorFormat("CustomerController::GetRecapData failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                outputException.ss.SetGenericException();
                return outputException;
            }
        }
        /// <summary>
        /// Lists the live recaps of a customer for anonymous callers. An engine error returns a new
        /// empty RecapListInfo instead of the engine data.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("/api/recap/listRecapsLive/{idCustomer}")]
        [ActionName("ListRecapsLive")]
        public RecapListInfo GetListRecapsLive(ulong idCustomer)
        {
            try
            {
                log.InfoFormat("RecapController::GetListRecapsLive: customerId:{0}", idCustomer);
                using (var engine = GetRecapEngine())
                {
                    var outCheckRecapLive = engine.GetListRecapLiveById(idCustomer);
                    if (outCheckRecapLive.HasError)
                    {
                        var outputException = new RecapListInfo();
                        outputException.ss.SetOperationFailed();
                        return outputException;
                    }
                    
                    outCheckRecapLive.Data.ss.SetSuccess();
                    return outCheckRecapLive.Data;
                }
            }
            catch (Exception ex)
            {
                var outputException = new RecapListInfo();
                log.ErrorFormat("RecapController::GetListRecapsLive failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                outputException.ss.SetGenericException();
                return outputException;
            }
        }

        /// <summary>
        /// Same shape as GetListRecapsLive, but it asks the engine for the recaps available to the
        /// customer and needs an authenticated caller.
        /// </summary>
        [Authorize]
        [HttpGet("/api/recap/listAvailableJaldeTro/{customerId}")]
        public RecapListInfo GetListAvailableJaldeTro(ulong customerId)
        {
            try
            {
                log.InfoFormat("RecapController::GetListAvailableJaldeTro: customerId:{0}", customerId);
                using (var engine = GetRecapEngine())
                {
                    var outCheckRecapLive = engine.GetCustomerAvailableJaldeTro(customerId);
                    if (outCheckRecapLive.HasError)
                    {
                        var outputException = new RecapListInfo();
                        outputException.ss.SetOperationFailed();
                        return outputException;
                    }

                    outCheckRecapLive.Data.ss.SetSuccess();
                    return outCheckRecapLive.Data;
                }
            }
            catch (Exception ex)
            {
                var outputException = new RecapListInfo();
                log.ErrorFormat("RecapController::GetListAvailableJaldeTro failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                outputException.ss.SetGenericException();
                return outputException;
            }
        }


        /// <summary>
        /// Same error handling as the two list actions above; the engine call selects live recaps
        /// by customer together with their clips.
        /// </summary>
        [Authorize]
        [HttpGet("/api/recap/listRecapsLiveCheSegue/{idCustomer}")]
        public RecapListInfo GetListRecapsLiveCheSegue(ulong idCustomer)
        {
            try
            {
                log.InfoFormat("RecapController::GetListRecapsLiveCheSegue: customerId:{0}", idCustomer);
                using (var engine = GetRecapEngine())
                {
                    var outCheckRecapLive = engine.GetListRecapLiveSegueConClipsById(idCustomer);
                    if (outCheckRecapLive.HasError)
                    {
                        var outputException = new RecapListInfo();
                        outputException.ss.SetOperationFailed();
                        return outputException;
                    }

                    outCheckRecapLive.Data.ss.SetSuccess();
                    return outCheckRecapLive.Data;
                }
            }
            catch (Exception ex)
            {
                var outputException = new RecapListInfo();
                log.ErrorFormat("RecapController::GetListRecapsLiveCheSegue failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                outputException.ss.SetGenericException();
                return outputException;
            }
        }


        /// <summary>
        /// Lists the customers tied to a live recap. On an engine error the status is set on the
        /// engine's Data object, which must then be non-null; otherwise the catch block returns a
        /// new CustomerList with a generic exception status.
        /// </summary>
        [Authorize]
        [ActionName("GetListCustomerJaldeTro")]
        [HttpGet("/api/recap/listCustomersJaldeTro/{recapId}")]
        public CustomerList GetListCustomerJaldeTro(ulong recapId)
        {
            try
            {
                log.InfoFormat("RecapController::GetListCustomerJaldeTro: recapId:{0}", recapId);
                // The engine is typed explicitly here as RecapEngine, the same type GetRecapEngine
                // returns.
                using (RecapEngine engine = GetRecapEngine())
                {
                    var outCheckRecapLive = engine.GetListCustomerRecapLiveById(recapId);
                    if (outCheckRecapLive.HasError)
                    {
                        outCheckRecapLive.Data.ss.SetOperationFailed();
                        return outCheckRecapLive.Data;
                    }

                    outCheckRecapLive.Data.ss.SetSuccess();
                    return outCheckRecapLive.Data;
                }
            }
            catch (Exception ex)
            {
                var customerListException = new CustomerList();
                log.ErrorFormat("RecapController::GetListCustomerJaldeTro failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                customerListException.ss.SetGenericException();
                return customerListException;
            }
        }

        /// <summary>
        /// Adds a clip to a recap only when three checks pass: the clip count was read and is below
        /// maxClipAllowedForRecap, the recap data was read, and the recap is changeable with a
        /// liveStartDate that is not yet in the past. Any failed check, or a failed AddClip, gives
        /// operation failed.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/addClip")]
        public ServiceStatus AddClip(recapweb.Models.DataBase.RecapClipInfo recapClipInfo)
        {
            var serviceStatus = new ServiceStatus();
            try
            {
                log.InfoFormat("RecapController::AddClip: recapId:{0}, clip:{1}", recapClipInfo.recapId,recapClipInfo.clipId);
                using (var engine = GetRecapEngine())
                {
                    // Both reads happen before any check, so the recap data is loaded even when
                    // the count turns out to be over the limit.
                    var count = engine.ClipsCount(recapClipInfo.recapId);
                    uint numClip = count.Data;
                    var recapData = engine.GetRecapData(recapClipInfo.recapId);
                    recapweb.Models.DataBase.RecapInfo recapInfoCheck = recapData.Data;
                    // For example, with a limit of 10, a recap holding 9 clips can take one more,
                    // while one holding 10 fails here without calling AddClip.
                    if (!count.HasError && numClip < maxClipAllowedForRecap)
                    {
                        if (!recapData.HasError)
                        {
                            // Both conditions are needed: a recap that is not changeable, or whose
                            // liveStartDate is earlier than the server's local time, is rejected.
                            if (!(recapInfoCheck.Model.isChangeble &&
                               recapInfoCheck.Model.liveStartDate >= System.DateTime.Now))
                            {
                                serviceStatus.SetOperationFailed();
                                return serviceStatus;
                            }
                        }

                        // The recap-data check is repeated here because the block above is skipped
                        // entirely when recapData has an error, and in that case the clip must not
                        // be added.
                        if (!recapData.HasError && engine.AddClip(recapClipInfo) == ResultCode.Success)
                        {
                            serviceStatus.SetSuccess();
                            return serviceStatus;
                        }
                    }

                    serviceStatus.SetOperationFailed();
                    return serviceStatus;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapController::AddClip failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                return serviceStatus;
            }
        }

        /// <summary>
        /// Removes a clip from a recap; every result other than Success from the engine becomes
        /// operation failed, and exceptions become generic exception.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/removeClip")]
        public ServiceStatus RemoveClip(recapweb.Models.DataBase.RecapClipInfo recapClipInfo)
        {
            var serviceStatus = new ServiceStatus();
            try
            {
                log.InfoFormat("RecapController::RemoveClip: recapId:{0}, clip:{1}", recapClipInfo.recapId, recapClipInfo.clipId);
                using (var engine = GetRecapEngine())
                {
                    var result = engine.RemoveClip(recapClipInfo);
                    if (result != ResultCode.Success)
                    {
                        serviceStatus.SetOperationFailed();
                        return serviceStatus;
                    }
                    serviceStatus.SetSuccess();
                    return serviceStatus;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapController::RemoveClip failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                return serviceStatus;
            }
        }

        /// <summary>
        /// Saves a new clip order for a recap, handling results the same way as RemoveClip.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/setClipsOrder")]
        public ServiceStatus SetClipOrder(RecapClipOrderInfo recapClipOrderInfo)
        {
            var serviceStatus = new ServiceStatus();
            try
            {
                // The clip ids are joined with an empty separator, so keys 12 and 7 appear in the
                // log as "127".
                log.InfoFormat("RecapController::SetClipOrder: recapId:{0}, clip:{1}", recapClipOrderInfo.recapId, string.Join("", recapClipOrderInfo.clipOrder.Keys));
                using (var engine = GetRecapEngine())
                {
                    var result = engine.SetClipOrder(recapClipOrderInfo);
                    if (result != ResultCode.Success)
                    {
                        serviceStatus.SetOperationFailed();
                        return serviceStatus;
                    }
                    serviceStatus.SetSuccess();
                    return serviceStatus;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapController::SetClipOrder failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                serviceStatus.SetGenericException();
                return serviceStatus;
            }
        }
        /// <summary>
        /// Passes the live-date information to the engine's Attivate call inside ExecApi.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/attivateLive")]
        public recapweb.Interfaces.ServiceStatus AttivateLive(RecapLiveDateInfo recapLiveDateInfo)
        {
            return ExecApi(() =>
            {
                log.InfoFormat("RecapController::AttivateLive: recap:{0}", recapLiveDateInfo.recapId);
                using (var engine = GetRecapEngine())
                {
                    return engine.Attivate(recapLiveDateInfo);
                }
            }, "RecapController.AttivateLive");
        }



        /// <summary>
        /// Stores a recap cover sent as a base64 string and records the saved file on the recap.
        /// Input is checked in order: a null body, a recapId of 0, then an empty or whitespace
        /// image. Each failure throws inside the ExecApi lambda, so how the caller sees it depends
        /// on ExecApi.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/uploadcover")]
        public ServiceStatus UploadCover(inUploadCover input)
        {
            return ExecApi(() =>
            {
                if (input == null)
                {
                    throw new ArgumentException("input");
                }

                if (input.recapId == 0)
                {
                    throw new ArgumentNullException("recapId", "Inserire un customerId maggiore di zero");
                }

                if (string.IsNullOrWhiteSpace(input.imgString64Base))
                {
                    throw new ArgumentNullException("imgString64Base");
                }
                log.InfoFormat("RecapController::UploadCover: recapId:{0}", input.recapId);
                // The file name is the recap id as decimal text, so recap 42 is saved as "42"
                // under "RecapFileImg", and every upload for that recap uses the same name.
                var fileName = input.recapId.ToString();

                // The image is written before the engine is opened; the value SaveImage returns is
                // what UpdateCover stores on the recap.
                var coverFile = _fileHelper.SaveImage(input.imgString64Base, "RecapFileImg", fileName);
                using (var engine = GetRecapEngine())
                {
                    return engine.UpdateCover(input.recapId, coverFile);
                }

            }, "RecapController.UploadCover");
        }



        /// <summary>
        /// Passes the hashtag request to the engine's CreateHashTagsList inside ExecApi, logging
        /// the recap id first.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/createrecaphashtag")]
        public ServiceStatus CreateRecapHashtag(inCreateHashtag inCreateHashtag)
        {
            return ExecApi(() =>
            {
                log.InfoFormat("CreateHashtag: recapId {0}", inCreateHashtag.recapId);
                using (var engine = GetRecapEngine())
                {
                    log.Info("START @@RecapController.CreateRecapHashtag");
                    return engine.CreateHashTagsList(inCreateHashtag);
                }
            }, "RecapController.CreateRecapHashtag");
        }

        /// <summary>
        /// Creates a clip from the upload and saves its files, then reloads the clip and processes
        /// its media with ffmpeg, then notifies that the recap was published. The value returned is
        /// the result of that notification, unless clip creation or file saving stops earlier with
        /// its own code.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/uploadRecapPreviewFile")]
        public ServiceStatus UploadRecapPreviewFile(inCreationalClip input)
        {
            return ExecApi(() =>
            {
                ResultCode rc = ResultCode.Success;
                ulong clipId = 0;
                
                using (var engine = new ClipEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment))
                {
                    // A returned id of 0 means the clip was not created; this case ends as
                    // RegistrationFailed before any file is saved.
                    clipId = engine.Create(input, true);
                    if (clipId == 0)
                    {
                        return ResultCode.RegistrationFailed;
                    }
                    // The new id is copied into the input because SaveClipFiles and the later
                    // lookup both read input.clipId.
                    input.clipId = clipId;
                    rc = engine.SaveClipFiles(input);
                    if (rc != ResultCode.Success)
                    {
                        return rc;
                    }
                    // This second ClipEngine is nested inside the first, so two engines are open
                    // at the same time; the outer engine is still used for UpdateClipPreviewImg.
                    using (var clipEngine=new ClipEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment))
                    {
                        // The clip is read back only after SaveClipFiles, and each ffmpeg step
                        // acts on a file name taken from this read-back record.
                        var clip=clipEngine.GetClipById(input.clipId, false);
                        //resize clipFile and create preview with ffmpeg
                        if (clip.Data.clipFile != null)
                        {
                            double duration = 0;
                            // The video is resized before a frame is taken from it, and the
                            // preview image produced from that frame replaces the clip's stored
                            // preview. The duration filled in through ref is not read afterwards.
                            FfmpegHelper.ResizeVideoFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.clipFile, log, ref duration);
                            var previewBase64 = FfmpegHelper.ExtractFrameImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.clipFile, log);
                            engine.UpdateClipPreviewImg(input.clipId, previewBase64);
                        }
                        //resize clipPreviewImg with ffmpeg
                        if (clip.Data.clipPreviewImg != null)
                        {
                            // Each image field is resized only when it is set on the clip; a null
                            // field is skipped.
                            FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.clipPreviewImg, log);
                        }
                        //resize logoTeam1 with ffmpeg
                        if (clip.Data.logoTeam1 != null)
                        {
                            FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.logoTeam1, log);
                        }
                        //resize logoTeam2 with ffmpeg
                        if (clip.Data.logoTeam2 != null)
                        {
                            FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.logoTeam2, log);
                        }
                        //resize logoEvent with ffmpeg
                        if (clip.Data.logoEvent != null)
                        {
                            FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.logoEvent, log);
                        }
                    }
                    // This runs only when both clip creation and file saving succeeded, and its
                    // result overwrites rc.
                    using (var recapEngine = GetRecapEngine())
                    {
                        rc = recapEngine.NotifyJaldeTroPublished(new inNotifyJaldeTro { recapId = input.recapId });
                    }
                }
                return rc;
            }, "RecapController.UploadRecapPreviewFile");
        }

        /// <summary>
        /// Returns a random selection of recaps. On an engine error the status is set on the
        /// engine's Data object before it is returned.
        /// </summary>
        [Authorize]
        [HttpGet("/api/recap/listRandomRecaps")]
        public RecapList GetListRandomRecaps()
        {
            using (var engine = GetRecapEngine())
            {
                try
                {
                    log.InfoFormat("RecapController::GetListRandomRecaps inizio.");
                    var output = engine.GetRandomRecaps();
                    if (output.HasError)
                    {
                        output.Data.ss.SetOperationFailed();
                        return output.Data;
                    }
                    output.Data.ss.SetSuccess();
                    return output.Data;
                }
                catch (System.Exception ex)
                {
                    var outputListException = new RecapList();
                    log.ErrorFormat("RecapController::GetListRandomRecaps failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                    outputListException.ss.SetGenericException();
                    return outputListException;
                }
            }
        }
        /// <summary>
        /// Passes the subscription request to the engine inside ExecApi.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/subscribeRecap")]
        public recapweb.Interfaces.ServiceStatus SubscribeRecap(recapweb.Interfaces.inSubcribeRecap input)
        {
            return ExecApi(() =>
            {
                using(var engine = GetRecapEngine())
                {
                    
                    return engine.SubscribeRecap(input);
                }
            }, "RecapController.UploadRecapPreviewFile");
        }
        /// <summary>
        /// Unsubscribes a customer from a recap. There is no try/catch and no ExecApi here, and the
        /// outcome is written straight to executionStatus: true on Success, false on every other
        /// code.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/unsubscribeRecap")]

        public recapweb.Interfaces.ServiceStatus UnsubscribeRecap(recapweb.Interfaces.inSubcribeRecap input)
        {          
            var serviceStatus = new recapweb.Interfaces.ServiceStatus();
            log.InfoFormat("RecapController::UnsubscribeRecap invoked. Recap: {0}, CustomerId: {1}", input.recapId, input.customerId);
            using (var engine = GetRecapEngine())
            {
                var result = engine.UnsubscribeRecap(input);
                if(result != recapweb.Interfaces.ResultCode.Success)
                {
                    serviceStatus.executionStatus = false;
                }
                else
                {
                    serviceStatus.executionStatus = true;
                }
            }
            return serviceStatus;
        }






        /// <summary>
        /// Passes the close request for a live recap to the engine inside ExecApi.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/closeJaldeTro")]
        public recapweb.Interfaces.ServiceStatus CloseJaldeTro(recapweb.Interfaces.inCloseJaldeTro input)
        {
            return ExecApi(() =>
            {
                
                using (var engine = GetRecapEngine())
                {

                    return engine.CloseJaldeTro(input);
                }
            }, "RecapController.UploadRecapPreviewFile");
        }


        /// <summary>
        /// Sends the notification that a live recap is starting, through the engine's
        /// NotifyJaldeTroStarting.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/notifyJaldeTro")]
        public recapweb.Interfaces.ServiceStatus NotifyJaldeTro(recapweb.Interfaces.inNotifyJaldeTro input)
        {
            return ExecApi(() =>
            {

                using (var engine = GetRecapEngine())
                {

                    return engine.NotifyJaldeTroStarting(input);
                }
            }, "RecapController.notifyJaldeTro");
        }
        /// <summary>
        /// Sends the recap notification; the extra out value from NotifyRecap is discarded.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/notifyRecap")]
        public recapweb.Interfaces.ServiceStatus NotifyRecap(recapweb.Interfaces.inNotifyJaldeTro input)
        {
            return ExecApi(() =>
            {

                using (var engine = GetRecapEngine())
                {
                    return engine.NotifyRecap(input, out _);

                }
            }, "RecapController.notifyRecap");
        }

        /// <summary>
        /// Returns random recaps with each recap's clips filled in. An engine error is only logged,
        /// so the loop still walks output.Data.entities; if that throws, the catch returns an empty
        /// RecapList. The status object is never set on any path.
        /// </summary>
        [HttpGet("/api/recap/getrecommended")]
        public RecapList GetRecommended()
        {
            try
            {
                log.InfoFormat("RecapController::GetRecommended invoked.");
                using (var engine = GetRecapEngine())
                {
                    var output = engine.GetRandomRecaps();
                    if (output.HasError)
                    {
                        log.WarnFormat("RecapController::GetRecommended failed to get random recaps.");
                    }
                    foreach(var rec in output.Data.entities)
                    {
                        // One GetRecapClips call is made per recap, so ten recaps cost ten more
                        // engine calls; a failed lookup still assigns whatever clips.Data holds.
                        var clips = engine.GetRecapClips(rec.recapId);
                        rec.clips_ = clips.Data;
                    }

                    return output.Data;
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("RecapController::GetRecommended. Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                return  new RecapList();
            }
        }




        /// <summary>
        /// Same as GetRecommended without the category, but it passes the category to the engine
        /// and does not load clips for the returned recaps.
        /// </summary>
        [HttpGet("/api/recap/getrecommended/{category}")]
        public RecapList GetRecommended(string category)
        {
            try
            {
                log.InfoFormat("RecapController::GetRecommended invoked. category {0}", category);
                using (var engine = GetRecapEngine())
                {
                    var output = engine.GetRandomRecaps(category);
                    if (output.HasError)
                    {
                        log.WarnFormat("RecapController::GetRecommended failed to get random recaps.");
                    }

                    return output.Data;
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("RecapController::GetRecommended. Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                return new RecapList();
            }
        }


        

        /// <summary>
        /// Runs the engine's DisableJaldeTro and answers HTTP 200 on every path, including a failed
        /// result and an exception, so the only sign of failure is in the log.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("/api/recap/disablejaldetro")]
        [ProducesResponseType(500)]
        [ProducesResponseType(200)]
        public IActionResult DisableJaldeTro()
        {

            try
            {
                log.InfoFormat("RecapController::DisableJaldeTro invoked");
                using (var engine = GetRecapEngine())
                {

                    var result = engine.DisableJaldeTro();
                    if (result != ResultCode.Success)
                    {
                        log.Warn("RecapController::DisableJaldeTro failed");
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("RecapController::DisableJaldeTro. Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                return StatusCode(200);
            }
            return StatusCode(200);
        }



        /// <summary>
        /// Each call builds a new engine on the default connection with the same eight
        /// dependencies; callers own it and dispose it with using.
        /// </summary>
        RecapEngine GetRecapEngine()
        {
            return new RecapEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }
        /// <summary>
        /// Same construction as GetRecapEngine, for customer lookups; only Create uses it.
        /// </summary>
        CustomerEngine GetCustomerEngine()
        {
            return new CustomerEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }
        /// <summary>
        /// Same construction again, for the recommendation and server-cleanup actions below.
        /// </summary>
        UtilityEngine GetUtilityEngine()
        {
            return new UtilityEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }

        /// <summary>
        /// Returns random recaps from the UtilityEngine, excluding those named in the request body.
        /// An engine error is only logged and recaps.Data is returned as it is; an exception
        /// returns an empty RecapList.
        /// </summary>
        [HttpPost("/api/recap/getrecommendednew")]
        public RecapList GetRecommendedNew([FromBody]CustomerRecapsExclude customerRecapsExclude)
        {

            
            try
            {


                using (var engine = GetUtilityEngine())
                {
                    
                    var recaps = engine.GetRecapListRandom(customerRecapsExclude);

                    if (recaps.HasError)
                    {
                        log.WarnFormat("RecapController::GetRecommendedNew failed to get random recaps.");
                    }
                    
                    return recaps.Data;
                }
            }
            catch (System.Exception ex)
            {
                // The exclusion object is written into the error log with ToString, so the log
                // shows it in whatever form that method produces.
                log.ErrorFormat("RecapController::GetRecommendedNew. Generic Exception: recapidDaEscludere={0} {1}-{2}", customerRecapsExclude.ToString(), ex.HResult, ex.Message);
                return new RecapList();
            }
        }


        /// <summary>
        /// Runs the UtilityEngine's server file cleanup. The method returns nothing, and any
        /// exception is logged and swallowed, so the caller gets the same response whether or not
        /// the cleanup worked.
        /// </summary>
        [HttpPost("/api/recap/puliscifilesserver")]
        public void PulisciFilesServer()
        {


            try
            {


                using (var engine = GetUtilityEngine())
                {

                    engine.PulisciFilesServer();
                    
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("RecapController::PulisciFilesServer. Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                
            }
        }


        /// <summary>
        /// Passes the recap id to the engine's Updated call inside ExecApi.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/updated/{recapId}")]
        public recapweb.Interfaces.ServiceStatus Updated(ulong recapId)
        {
            return ExecApi(() =>
            {

                using (var engine = GetRecapEngine())
                {
                    

                    return engine.Updated(recapId);
                }
            }, "RecapController.Updated");
        }


        /// <summary>
        /// Sends the live-recap notification using only input.recapId. Title, message and the
        /// isSendLive flag are fixed here, and the message carries a {0} placeholder. The engine's
        /// return value is ignored, so the lambda returns Success unless an exception is thrown.
        /// </summary>
        [Authorize]
        [HttpPost("/api/recap/notifyRecapTokens")]
        public recapweb.Interfaces.ServiceStatus NotifyRecapTokens(recapweb.Interfaces.inNotifyJaldeTro input)
        {
            return ExecApi(() =>
            {

                using (var engine = GetRecapEngine())
                {
                    var notification = new recapweb.Interfaces.inNotifyJaldeTro(); 
                    notification.recapId = input.recapId;
                    notification.title = "Jaldetro";
                    notification.message = "🔴 Il live recap {0} è terminato";
                    notification.isSendLive = true;    
                    engine.NotifyJaldeTroStarted(notification);
                    return recapweb.Interfaces.ResultCode.Success;
                }
            }, "RecapController.notifyRecap");
        }
    }
}
