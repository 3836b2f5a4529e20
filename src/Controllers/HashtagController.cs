/*
 * Exposes hashtag operations over HTTP: creating, updating and deleting hashtags, listing and
 * reading them, linking clips and recaps to them, and managing which customers subscribe to or
 * follow them. Each action gets a new HashtagEngine from GetHashtagEngine and uses it inside a
 * using block, so the engine is disposed when the action ends. The write actions pass a lambda
 * holding the engine call to the base class's ExecApi, together with a label, and return what
 * ExecApi gives back. The read actions and follow/unfollow catch exceptions themselves and return
 * a freshly built result whose ss or executionStatus marks the failure. Nothing is kept between
 * requests except the injected settings and services.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using recapweb.Interfaces;
using recapweb.Models;
using recapweb.Models.DataBase;
using recapweb.Common;
using recapweb.Helper;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Authorization;

using recapweb.Notifications;

namespace recapweb.Controllers
{
    /// <summary>
    /// Authorize on the class means every action needs an authenticated caller unless it carries
    /// AllowAnonymous, as the list, single-hashtag, by-recap and random-list reads do.
    /// </summary>
    [EnableCors]
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class HashtagController : RecapControllerBase
    {
        private ILoggerManager log;
        private readonly ConnectionStrings _connectionStrings;
        private readonly ConfigurationSettings _configurationSettings;
        private readonly IConnectionStringManager _connectionStringManager;
        private readonly IFileHelper _fileHelper;
        private readonly IPushNotifications _pushNotifications;
        private readonly SmtpSettings _smtpSettings;

        /// <summary>
        /// Each IOptions value is read once here and kept. The logger and hosting environment also
        /// go to RecapControllerBase, and GetHashtagEngine reads the hosting environment back
        /// through the base's _hostingEnvironment.
        /// </summary>
        public HashtagController(IOptions<ConnectionStrings> connectionStrings, IOptions<ConfigurationSettings> configurationSettings, ILoggerManager logger,
            Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment, IConnectionStringManager connectionStringManager, IFileHelper fileHelper, IPushNotifications pushNotifications, IOptions<SmtpSettings> smtpSettings) : base(logger, hostingEnvironment)
        {
            _connectionStrings = connectionStrings.Value;
            _configurationSettings = configurationSettings.Value;
            log = logger;
            _connectionStringManager = connectionStringManager;
            _fileHelper = fileHelper;
            _pushNotifications = pushNotifications;
            _smtpSettings = smtpSettings.Value;
        }

        [HttpPost]
        [Route("/api/hashtag/create")]
        public ServiceStatus Create(inUpdatingHashtag inCreationalHashtag)
        {
            return ExecApi(() =>
            {
                // Only the name is checked: a null, empty or whitespace-only hashtagName throws
                // before anything is logged or any engine is created.
                if (String.IsNullOrWhiteSpace(inCreationalHashtag.hashtagName))
                {
                    throw new ArgumentNullException(nameof(inCreationalHashtag.hashtagName));
                }
                log.InfoFormat("HashtagController::Create: hashtag:{0}", inCreationalHashtag.hashtagName);

                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    // The returned id decides the outcome. Any value above zero is Success and 0
                    // or less is GenericException, so an id of 17 gives Success and an id of 0
                    // gives GenericException.
                    var hashtagId = hashtagEngine.CreateIfNotExist(inCreationalHashtag);
                    if(hashtagId > 0)
                    {
                        return ResultCode.Success;
                    }
                    else
                    {
                        return ResultCode.GenericException;   
                    }
                    
                }
            }, "HashtagController.Create");
        }

        [HttpPost]
        [Route("/api/hashtag/update")]
        public ServiceStatus Update(inUpdatingHashtag inUpdatingHashtag)
        {
            return ExecApi(() =>
            {
                log.InfoFormat("HashtagController::Update: recap:{0}", inUpdatingHashtag.hashtagId);
                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    // The engine's result goes straight back to ExecApi, and no field of the
                    // request is checked here before the call.
                    return hashtagEngine.Update(inUpdatingHashtag);
                }
            }, "HashtagController.Update");
        }

        [HttpPost]
        [Route("/api/hashtag/delete")]
        public ServiceStatus Delete(inDeleteHashtag inDeleteHashtag)
        {
            return ExecApi(() =>
            {
                // The whole request object is passed as the format argument, so the log shows
                // whatever its ToString produces.
                log.InfoFormat("HashtagController::Delete: recap:{0}", inDeleteHashtag);
                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    return hashtagEngine.Delete(inDeleteHashtag);
                }
            }, "HashtagController.Delete");
        }

        /// <summary>
        /// Open to anonymous callers and bound from the JSON body, so one POST carries owner, name
        /// and id filters together.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("/api/hashtag/list")]
        [ActionName("list")]
        public HashtagList GetHashtags([FromBody] HashtagFilter hashtagFilter)
        {
            // The engine is created outside the try, so a failure while constructing it is not
            // turned into a generic-exception HashtagList by the catch below.
            using (HashtagEngine hashtagEngine = GetHashtagEngine())
            {
                try
                {
                    log.InfoFormat("HashtagController::GetHashtags filter: account:{0}, name:{1}, id{2}", hashtagFilter.ownerCustomerId,
                        hashtagFilter.hashtagName, hashtagFilter.hashtagId);
                    var hashtag = hashtagEngine.GetListByFilter(hashtagFilter);
                    // Even when the engine reports an error, the Data object it returned is sent
                    // back, with its status set to OperationFailed. If that Data is null, the
                    // access throws and the catch produces the generic result.
                    if (hashtag.HasError)
                    {
                        hashtag.Data.ss.SetOperationFailed();
                        return hashtag.Data;
                    }
                    hashtag.Data.ss.SetSuccess();
                    return hashtag.Data;
                }
                catch (Exception e)
                {
                    log.ErrorFormat("HashtagController::GetHashtags failed. Rc: {0} - {1}", e.HResult, e.Message);
                    // A new HashtagList is built for the failure reply, so the caller gets an
                    // empty list flagged GenericException rather than any partial data.
                    HashtagList output = new HashtagList();
                    output.ss.SetGenericException();
                    return output;
                }
            }
        }

		[AllowAnonymous]
        [HttpGet]
        [Route("/api/hashtag/{id}")]
        [ActionName("HashtagData")]
        public HashtagInfo GetHashtagData(ulong id)
		{
			try
			{

                log.InfoFormat("HashtagController::GetHashtagData: recapId:{0}", id);
                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    var hashtag = hashtagEngine.GetHashtagData(id);
                    if (hashtag.HasError)
                    {
                        // On an engine error, Data is replaced with an empty HashtagInfo, so none
                        // of the partly loaded fields reach the caller, only the OperationFailed
                        // status.
                        hashtag.Data = new HashtagInfo();
                        hashtag.Data.ss.SetOperationFailed();
                        return hashtag.Data;
                    }
                    // The count is reset before summing, so any value the engine placed there is
                    // discarded. For example, recaps holding 3 and 2 clips plus a live recap
                    // holding 4 give clipCount 9. If Recaps or RecapsLive is null, the foreach
                    // throws and the catch returns a GenericException result.
                    hashtag.Data.clipCount = 0;
                    foreach(Recap recap in hashtag.Data.Recaps)
                    {
                        hashtag.Data.clipCount += recap.clipCount;
                    }
                    foreach (Recap recap in hashtag.Data.RecapsLive)
                    {
                        hashtag.Data.clipCount += recap.clipCount;
                    }

                    hashtag.Data.ss.SetSuccess();
                    return hashtag.Data;
                }

            }
			catch (Exception e)
			{
				HashtagInfo output = new HashtagInfo();
				log.ErrorFormat("HashtagController::GetHashtagData failed. Rc: {0} - {1}", e.HResult, e.Message);
				output.ss.SetGenericException();
				return output;
			}
		}

        [HttpPost]
        [Route("/api/hashtag/addClip")]
        public ServiceStatus AddClip([FromBody] HashtagClipInfo hashtagClipInfo)
        {
            return ExecApi(() =>
            {
                log.InfoFormat("HashtagController::AddClip: hashtagId:{0}, recapId:{1}", hashtagClipInfo.hashtagId, hashtagClipInfo.clipId);

                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    // Linking a clip is left entirely to the engine. The controller only logs the
                    // two ids and hands over the body.
                    return hashtagEngine.AddClip(hashtagClipInfo);
                }
            }, "HashtagController.ServiceStatus");
        }

        [HttpPost]
        [Route("/api/hashtag/removeClip")]
        public ServiceStatus RemoveClip([FromBody] HashtagClipInfo hashtagClipInfo)
        {
            return ExecApi(() =>
            {
                log.InfoFormat("HashtagController::RemoveClip: hashtagId:{0}, recapId:{1}", hashtagClipInfo.hashtagId, hashtagClipInfo.clipId);
                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    return hashtagEngine.RemoveClip(hashtagClipInfo);
                }
            }, "HashtagController.RemoveClip");
        }
		[HttpPost]
		[Route("/api/hashtag/addRecap")]
		public ServiceStatus AddRecap([FromBody] HashtagRecapInfo hashtagRecapInfo)
		{
			return ExecApi(() =>
			{
				log.InfoFormat("AddRecap: hashtagId:{0}, recapId:{1}", hashtagRecapInfo.hashtagId, hashtagRecapInfo.hashtagId);

				using (HashtagEngine hashtagEngine = GetHashtagEngine())
				{
					// Linking a recap goes straight to the engine, and its result is what ExecApi
					// receives.
					return hashtagEngine.AddRecap(hashtagRecapInfo);
				}
			}, "HashtagController.AddRecap");
		}

		[HttpPost]
		[Route("/api/hashtag/removeRecap")]
		public ServiceStatus RemoveRecap([FromBody] HashtagRecapInfo hashtagRecapInfo)
		{
			return ExecApi(() =>
			{
				log.InfoFormat("HashtagController::RemoveRecap: hashtagId:{0}, recapId:{1}", hashtagRecapInfo.hashtagId, hashtagRecapInfo.hashtagId);
				using (HashtagEngine hashtagEngine = GetHashtagEngine())
				{
					return hashtagEngine.RemoveRecap(hashtagRecapInfo);
				}
			}, "HashtagController.RemoveRecap");
		}

		[HttpPost]
		[Route("/api/hashtag/subscribe")]
		public ServiceStatus Subscribe([FromBody] HashtagCustomerInfo hashtagCustomerInfo)
		{
			return ExecApi(() =>
			{
				log.InfoFormat("HashtagController::Subscribe: customerId:{0}, hashtagId {1}", hashtagCustomerInfo.customerId, hashtagCustomerInfo.hashtagId);

				using (HashtagEngine hashtagEngine = GetHashtagEngine())
				{
					// Subscribe and Unsubscribe take the same HashtagCustomerInfo body and only
					// differ in the engine method they call.
					return hashtagEngine.Subscribe(hashtagCustomerInfo);
				}
			}, "HashtagController.Subscribe");
		}

		[HttpPost]
		[Route("/api/hashtag/unsubscribe")]
		public ServiceStatus Unsubscribe([FromBody] HashtagCustomerInfo hashtagCustomerInfo)
		{
			return ExecApi(() =>
			{
				log.InfoFormat("HashtagController::Unsubscribe: customerId:{0}, hashtagId {1}", hashtagCustomerInfo.customerId, hashtagCustomerInfo.hashtagId);

				using (HashtagEngine hashtagEngine = GetHashtagEngine())
				{
					return hashtagEngine.Unsubscribe(hashtagCustomerInfo);
				}
			}, "HashtagController.Unsubscribe");
		}

		[HttpPost]
        [Route("/api/hashtag/follow")]
        public ServiceStatus followHashtag([FromBody] HashtagCustomerInfo hashtagCustomerInfo)
        {
            // Follow does not go through ExecApi. It builds its own ServiceStatus and sets only
            // executionStatus on failure.
            ServiceStatus ss = new ServiceStatus();
            try
            {
                log.InfoFormat("HashtagController::followHashtag: customerId:{0}, hashtagId {1}", hashtagCustomerInfo.customerId, hashtagCustomerInfo.hashtagId);

                // The follow is refused with ActionNotAllowed, before any engine is opened, when
                // IsTokenCustomer does not accept the customerId in the body.
                if (!IsTokenCustomer(hashtagCustomerInfo.customerId))
                {
                    ss.SetKoAction(ResultCode.ActionNotAllowed);
                    return ss;
                }

                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {

                    var resultCode = hashtagEngine.Follow(hashtagCustomerInfo);
                    // Any ResultCode other than Success is collapsed to executionStatus false; the
                    // specific code is not passed back to the caller.
                    if (resultCode != ResultCode.Success)
                    {
                        ss.executionStatus = false;
                        return ss;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HashtagController::followHashtag Generic Exception:  customerId:{0}, hashtagId {1}, HR {2}, Msg {3}", hashtagCustomerInfo.customerId, hashtagCustomerInfo.hashtagId,ex.HResult, ex.Message);
                ss.executionStatus = false;
                return ss;
            }
            // On success, ss is returned exactly as constructed, without executionStatus being set
            // here.
            return ss;
        }

        [HttpPost]
        [Route("/api/hashtag/unfollow")]
        public ServiceStatus unfollowHashtag([FromBody] HashtagCustomerInfo hashtagCustomerInfo)
        {
            ServiceStatus ss = new ServiceStatus();
            try
            {
                log.InfoFormat("HashtagController::unfollowHashtag: customerId:{0}, hashtagId {1}", hashtagCustomerInfo.customerId, hashtagCustomerInfo.hashtagId);
                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {

                    // Mirrors followHashtag: a non-Success code from Unfollow, or any exception,
                    // sets executionStatus to false.
                    var resultCode = hashtagEngine.Unfollow(hashtagCustomerInfo);
                    if (resultCode != ResultCode.Success)
                    {
                        ss.executionStatus = false;
                        return ss;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HashtagController::unfollowHashtag Generic Exception:  customerId:{0}, hashtagId {1}, HR {2}, Msg {3}", hashtagCustomerInfo.customerId, hashtagCustomerInfo.hashtagId, ex.HResult, ex.Message);
                ss.executionStatus = false;
                return ss;
            }
            return ss;
        }


        [HttpGet]
        [Route("/api/hashtag/getbycustomerId/{customerId}")]
        public HashtagListClipsFollowed GetHashtagByCustomerId( ulong customerId)
        {
            try
            {
                log.InfoFormat("GetHashtagByCustomerId", customerId);

                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {

                    // The engine's HashtagListClipsFollowed is returned as is. Unlike the filtered
                    // list, no HasError check or status setting happens in this action.
                    return hashtagEngine.GetHashtagByCustomerId(customerId);

                }

            }
            catch (Exception e)
            {
                HashtagListClipsFollowed ret = new HashtagListClipsFollowed();
                log.ErrorFormat("GetHashtagData failed. Rc: {0} - {1}", e.HResult, e.Message);
                ret.ss.SetGenericException();
                return ret;
            }
        }

		[AllowAnonymous]
		[HttpGet]
		[Route("/api/hashtag/getbyrecapId/{recapId}")]
		public HashtagList GetHashtagByRecapId(ulong recapId)
		{
			try
			{
				log.InfoFormat("GetHashtagByRecapId", recapId);

				using (HashtagEngine hashtagEngine = GetHashtagEngine())
				{

					// Anonymous lookup of the hashtags attached to one recap. Success status is
					// whatever the engine put in the returned HashtagList.
					return hashtagEngine.GetHashtagByRecapId(recapId);

				}

			}
			catch (Exception e)
			{
				HashtagList ret = new HashtagList();
				log.ErrorFormat("GetHashtagData failed. Rc: {0} - {1}", e.HResult, e.Message);
				ret.ss.SetGenericException();
				return ret;
			}
		}

		[AllowAnonymous]
		[HttpGet]
        [Route("/api/hashtag/randomListHashtags")]
        public HashtagList GetRandomListHashtags()
        {


            using (HashtagEngine hashtagEngine = GetHashtagEngine())
            {
                try
                {
                    log.InfoFormat("HashtagController::GetListRandomHashtags inizio.");

                    // Takes no input. The selection of hashtags is made by the engine, and this
                    // action only sets the success or failure status on the result.
                    var hashtag = hashtagEngine.GetRandomListHashtags();

                    if (hashtag.HasError)
                    {
                        hashtag.Data.ss.SetOperationFailed();
						

						return hashtag.Data;
                    }
                    hashtag.Data.ss.SetSuccess();
					

					return hashtag.Data;
                }
                catch (Exception e)
                {
                    HashtagList output = new HashtagList();
                    log.ErrorFormat("HashtagController::GetRandomListHashtags failed. Rc: {0} - {1}", e.HResult, e.Message);
                    output.ss.SetGenericException();
                    return output;
                }
            }
        }


        [HttpGet]
        [Route("/api/hashtag/myfollowedhashtag/{customerId}")]
        public List<Hashtag> myFollowedHashtagList(ulong customerId)
        {
            try
            {
                log.InfoFormat("HashtagController::myFollowedHashtagList invoked. Customer {0}", customerId);

                using (HashtagEngine hashtagEngine = GetHashtagEngine())
                {
                    // An exception yields an empty list, which has the same shape as the answer
                    // for a customer who follows nothing.
                    return hashtagEngine.GetFollowedList(customerId);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("HashtagController::myFollowedHashtagList failed. Rc: {0} - {1}", e.HResult, e.Message);
                return new List<Hashtag>();
            }
        }

        /// <summary>
        /// Builds a new engine on each call from the default connection string and the injected
        /// services. Callers own it and dispose it through their using blocks.
        /// </summary>
        private HashtagEngine GetHashtagEngine()
        {
            return new HashtagEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings, _configurationSettings,_hostingEnvironment);
        }
    }
}
