/*
 * Serves the HTTP endpoints for collections: create, update, delete, list, read by id, add or
 * remove recaps, and set recap order. Each action builds a fresh CollectionEngine through
 * GetCollectionEngine and disposes it with using. Results come back as a ServiceStatus or as a
 * model carrying one, never as an HTTP error code. Create and Update share a cover path: when the
 * record step succeeds and a Cover is given, the engine saves the file, the collection is read
 * again, and its stored cover path is handed to FfmpegHelper.ResizeImageFfmpeg. The three read
 * endpoints allow anonymous access, and the rest fall under the class-level Authorize.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using recapweb.Common;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models;
using recapweb.Models.DataBase;
using recapweb.Notifications;
using System;
using System.Text.Json;

namespace recapweb.Controllers {
    /// <summary>
    /// Removes the server's request body size limit for every action in this controller, not only
    /// the ones that carry a cover.
    /// </summary>
    [DisableRequestSizeLimit]
    [EnableCors]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    
    [Authorize]
    public class CollectionController : RecapControllerBase
    {
        /// <summary>
        /// The same logger instance is handed to every engine and to FfmpegHelper, so all of their
        /// output shares one sink.
        /// </summary>
        private ILoggerManager log;
        private readonly ConnectionStrings _connectionStrings;
        private readonly ConfigurationSettings _configurationSettings;
        private readonly IConnectionStringManager _connectionStringManager;
        private readonly IFileHelper _fileHelper;
        private readonly IPushNotifications _pushNotifications;
        private readonly SmtpSettings _smtpSettings;
        private readonly Jwt _jwtSettings;

        /// <summary>
        /// Constructor
        /// </summary>
        public CollectionController(IOptions<ConnectionStrings> connectionStrings, IOptions<ConfigurationSettings> configurationSettings, ILoggerManager logger, IHostingEnvironment hostingEnvironment, IConnectionStringManager connectionStringManager, IFileHelper fileHelper, IPushNotifications pushNotifications, IOptions<SmtpSettings> smtpSettings, IOptions<Jwt> jwtSettings) : base(logger, hostingEnvironment)
        {
            // The option values are read once, when the controller is constructed, and each engine
            // created later reuses these unwrapped objects.
            _connectionStrings = connectionStrings.Value;
            _configurationSettings = configurationSettings.Value;
            log = logger;
            _connectionStringManager = connectionStringManager;
            _fileHelper = fileHelper;
            _pushNotifications = pushNotifications;
            _smtpSettings = smtpSettings.Value;
            _jwtSettings = jwtSettings.Value;
        }

        /// <summary>
        /// GetCollectionEngine
        /// </summary>
        /// <returns>CollectionEngine</returns>
        private CollectionEngine GetCollectionEngine()
        {               
            // Every call returns a new engine that the caller owns, so each action wraps it in
            // using to dispose it when the request ends.
            return new CollectionEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }

        /// <summary>
        /// Create
        /// </summary>
        [HttpPost("/api/collection/create")]
        public outCreationalCollection Create(CollectionInsUpd input)
        {
            // Created before the try so the catch always has an object to mark with a generic
            // exception. If the throw comes after the engine's Create has returned, the collection
            // already exists, but the response still reports the generic exception.
            outCreationalCollection outCreate = new outCreationalCollection();

            try
            {
                log.InfoFormat("CollectionController::Create: input: {0}", JsonSerializer.Serialize(input));

                using (CollectionEngine collectionEngine = GetCollectionEngine()) {
                    // Create the collection
                    outCreate = collectionEngine.Create(input);

                    // The cover step runs only after a successful insert and a non-empty Cover;
                    // otherwise the engine's result is returned unchanged.
                    if (outCreate.ss.executionStatus && !string.IsNullOrEmpty(input.Cover))
                    {
                        // Save the file with the thumbnail
                        input.Id = outCreate.collectionId;
                        // The ResultCode from saving the file is not checked here, so a failed
                        // save still leaves the creation reported as successful.
                        collectionEngine.SaveCollectionFile(input);
                        
                        // Create the thumbnail
                        Collection collection = collectionEngine.GetCollectionsById(input.Id).Data.Model;
                        if (collection != null && !string.IsNullOrEmpty(collection.Cover))
                        {
                            // Replace removes every occurrence of ClipHelper.WebPath, not just a
                            // leading one. For example, a stored cover of WebPath + "covers/7.jpg"
                            // reaches the helper as "covers/7.jpg", resolved against the content
                            // root.
                            FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, collection.Cover.Replace(ClipHelper.WebPath, ""), log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full serialized input again, so the failing request can be matched with
                // its earlier info entry.
                log.ErrorFormat("CollectionController::Create failed. input: {0}, Rc: {1} - {2}", JsonSerializer.Serialize(input), ex.HResult, ex.Message);
                outCreate.ss.SetGenericException();
            }

            return outCreate;
        }
       
        /// <summary>
        /// Update
        /// </summary>
        [HttpPost("/api/collection/update")]
        public ServiceStatus Update(CollectionInsUpd input)
        {
            // Update has no try/catch, so an exception from the engine or the resize step
            // propagates out of the action to the ASP.NET Core pipeline.
            log.InfoFormat("CollectionController::Update: input: {0}", JsonSerializer.Serialize(input));

            // This status is changed only if rc ends as something other than Success.
            ServiceStatus ss = new ServiceStatus();

            using (CollectionEngine collectionEngine = GetCollectionEngine())
            {
                // Check if the collection belongs to the customerInfo
                ResultCode rc = collectionEngine.IsErrorCollectionCrud(input.CustomerId, input.Id, input.RecapIds, null);
                // Rejects the request when the authenticated token does not belong to
                // input.CustomerId, even though the engine check passed.
                if (rc == ResultCode.Success && !IsTokenCustomer(input.CustomerId))
                {
                    rc = ResultCode.ActionNotAllowed;
                }

                if (rc == ResultCode.Success)
                {
                    // With an empty Title the record update is skipped, so a request carrying only
                    // a Cover changes just the cover.
                    if (!string.IsNullOrEmpty(input.Title))
                    {
                        rc = collectionEngine.Update(input);
                    }

                    if (rc == ResultCode.Success && !string.IsNullOrEmpty(input.Cover))
                    {
                        // rc now holds the result of saving the file, and that result decides the
                        // returned status.
                        rc = collectionEngine.SaveCollectionFile(input);

                        // Create the thumbnail
                        var collection = collectionEngine.GetCollectionsById(input.Id).Data.Model;
                        if (collection != null && !string.IsNullOrEmpty(collection.Cover))
                        {
                            FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, collection.Cover.Replace(ClipHelper.WebPath, ""), log);
                        }
                    }
                }

                // Whichever step set the last non-success rc supplies the error code in the
                // response.
                if (rc != ResultCode.Success)
                {
                    ss.SetServiceStatus(false, rc);
                }
            }
            return ss;
        }

        /// <summary>
        /// Delete
        /// </summary>
        [HttpPost("/api/collection/delete")]
        public ServiceStatus Delete(CollectionDelete input)
        {
            log.InfoFormat("CollectionController::Delete: input: {0}", JsonSerializer.Serialize(input));

            ServiceStatus ss = new ServiceStatus();

            using (CollectionEngine collectionEngine = GetCollectionEngine())
            {
                // All validation for deletion happens inside the engine; the controller only
                // copies a failing ResultCode into ss.
                ResultCode rc = collectionEngine.Delete(input);
                if (rc != ResultCode.Success)
                {
                    ss.SetServiceStatus(false, rc);
                }
            }
            return ss;
        }

        /// <summary>
        /// GetCollections
        /// </summary>
        [AllowAnonymous]
        [HttpGet("/api/collection/list")]
        public CollectionList List()
        {
            using (CollectionEngine engine = GetCollectionEngine())
            {
                try
                {
                    log.InfoFormat("CollectionController::GetCollections");
                    // When HasError is set, output.Data must still be non-null, because its status
                    // is marked as failed and then returned.
                    Common.Output<CollectionList> output = engine.GetCollections();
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
                    // This fresh list is returned in place of the engine's output, so a caller
                    // sees no partial data after an exception.
                    CollectionList output = new CollectionList();
                    log.ErrorFormat("CollectionController::GetCollections failed. Rc: {0} - {1}", ex.HResult, ex.Message);
                    output.ss.SetGenericException();
                    return output;
                }
            }
        }

        /// <summary>
        /// GetCollectionsByCustomerId
        /// </summary>
        [AllowAnonymous]
        [HttpGet("/api/collection/list/{customerId}")]
        public CollectionList ListByCustomer(ulong customerId)
        {
            using (CollectionEngine engine = GetCollectionEngine())
            {
                try
                {
                    log.InfoFormat("CollectionController::GetCollections CustomerId: {0}", customerId);
                    // customerId comes from the route and is passed on unchanged; the endpoint
                    // accepts any id without an ownership check.
                    Common.Output<CollectionList> output = engine.GetCollectionsByCustomerId(customerId);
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
                    CollectionList output = new CollectionList();
                    log.ErrorFormat("CollectionController::GetCollections failed.  CustomerId: {0}, Rc: {1} - {2}", customerId, ex.HResult, ex.Message);
                    output.ss.SetGenericException();
                    return output;
                }
            }
        }

        /// <summary>
        /// GetColletcion
        /// </summary>
        /// <param name="id">collection id</param>
        [AllowAnonymous]
        [HttpGet("/api/collection/{id}")]
        public CollectionInfo GetColletcion(ulong id)
        {
            using (CollectionEngine engine = GetCollectionEngine())
            {
                try
                {
                    log.InfoFormat("CollectionController::GetCollection collectionId: {0}", id);
                    // The same Output pattern as the list endpoints, so Data has to exist even
                    // when HasError is true.
                    Common.Output<CollectionInfo> output = engine.GetCollectionsById(id);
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
                    CollectionInfo output = new CollectionInfo();
                    log.ErrorFormat("CollectionController::GetCollection collectionId: {0}, failed. Rc: {1} - {2}", id, ex.HResult, ex.Message);
                    output.ss.SetGenericException();
                    return output;
                }
            }
        }

        #region Recaps

        /// <summary>
        /// AddRecapCollection
        /// </summary>
        [HttpPost("/api/collection/addrecap")]
        public ServiceStatus AddRecapCollection(CollectionAddDeleteRecap input)
        {
            log.InfoFormat("CollectionController::AddRecapCollection: input: {0}", JsonSerializer.Serialize(input));

            ServiceStatus ss = new ServiceStatus();

            using (CollectionEngine collectionEngine = GetCollectionEngine())
            {
                // Passes the engine's ResultCode straight through into the status on failure. Like
                // Update, no exception is caught here.
                ResultCode rc = collectionEngine.AddRecapToCollection(input);
                if (rc != ResultCode.Success)
                    ss.SetServiceStatus(false, rc);
            }

            return ss;
        }

        /// <summary>
        /// DeleteRecapCollection
        /// </summary>
        [HttpPost("/api/collection/deleterecap")]
        public ServiceStatus DeleteRecapCollection(CollectionAddDeleteRecap input)
        {
            log.InfoFormat("CollectionController::DeleteRecapCollection: input: {0}", JsonSerializer.Serialize(input));

            ServiceStatus ss = new ServiceStatus();

            using (CollectionEngine collectionEngine = GetCollectionEngine())
            {
                // Mirrors AddRecapCollection but calls the engine's removal method with the same
                // input shape.
                ResultCode rc = collectionEngine.DeleteRecapToCollection(input);
                if (rc != ResultCode.Success)
                    ss.SetServiceStatus(false, rc);
            }

            return ss;
        }

        #endregion

        #region Sort

        /// <summary>
        /// Set recap order in collection
        /// </summary>
        [HttpPost("/api/collection/sort")]
        public ServiceStatus CollectionSort(inCollectionSort ics)
        {
            ServiceStatus ss = new ServiceStatus();
            try
            {
                // Only the customer id is logged, not the order payload in ics.collectionSort.
                log.InfoFormat("CollectionController::CollectionSort invoked. CustomerId {0}", ics.customerId);

                using CollectionEngine collectionEngine = GetCollectionEngine();

                // Any non-success result from the engine is replaced by SortFailed below, so the
                // specific engine code is lost to the caller.
                ResultCode rc = collectionEngine.SortCollections(ics.customerId, ics.collectionSort);
                if (rc != ResultCode.Success)
                {
                    // This failure is logged at info level, while exceptions go to ErrorFormat in
                    // the catch.
                    log.InfoFormat("CollectionController::CollectionSort failed to sort customerId {0}", ics.customerId);
                    // Sets the fields directly instead of calling SetServiceStatus, with errorCode
                    // stored as the ResultCode's int value.
                    ss.executionStatus = false;
                    ss.errorCode = (int)ResultCode.SortFailed;

                    return ss;
                }

                return ss;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionController::CollectionSort. Generic Exception: {0} - {1}", ex.HResult, ex.Message);
                // Exceptions map to GenericException, which lets the caller tell a thrown failure
                // apart from the SortFailed code.
                ss.executionStatus = false;
                ss.errorCode = (int)ResultCode.GenericException;
                return ss;
            }
        }
        #endregion
    }
}
