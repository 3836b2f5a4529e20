/*
 * Exposes HTTP endpoints for creating, editing, deleting, listing, copying, merging and sorting
 * the video clips of a recap, plus upload of clip media and per-clip statistics. Each action
 * builds a fresh ClipEngine through GetClipEngine, disposes it at the end of its using block, and
 * hands the data work to it. Media files are then processed with FfmpegHelper against the content
 * root path. Most actions that change which clips a recap holds, or their order, finish by calling
 * CreateRecapVideo so the recap's combined video follows the data change. Actions that catch
 * exceptions themselves report failures inside the returned object, while CreateStory answers with
 * an HTTP status instead.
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
using System.Collections.Generic;

namespace recapweb.Controllers
{
    /// <summary>
    /// These class-level attributes apply to every action, so each needs an authenticated caller
    /// unless it carries AllowAnonymous. Each action's route starts with '/', so in ASP.NET Core it
    /// replaces the api/[controller] template rather than extending it.
    /// </summary>
    [DisableRequestSizeLimit]
    
    [EnableCors]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    [Authorize] 
    public class ClipController : RecapControllerBase
    {
        /// <summary>
        /// The logger is also passed to the base constructor, but the actions here log through this
        /// field.
        /// </summary>
        private recapweb.Interfaces.ILoggerManager log;
        /// <summary>
        /// These settings and services are captured once per controller instance and passed
        /// unchanged into every ClipEngine and RecapEngine the controller creates.
        /// </summary>
        private readonly ConnectionStrings _connectionStrings;
        private readonly ConfigurationSettings _configurationSettings;
        private readonly IConnectionStringManager _connectionStringManager;
        private readonly IFileHelper _fileHelper;
        private readonly IPushNotifications _pushNotifications;
        private readonly SmtpSettings _smtpSettings;

        /// <summary>
        /// The IOptions values are unwrapped once here. The hosting environment goes to the base
        /// class, which supplies the _hostingEnvironment whose ContentRootPath the media steps use.
        /// </summary>
        public ClipController(IOptions<ConnectionStrings> connectionStrings,
          IOptions<ConfigurationSettings> configurationSettings,
          recapweb.Interfaces.ILoggerManager logger, IHostingEnvironment hostingEnvironment, IConnectionStringManager connectionStringManager, IFileHelper fileHelper, IPushNotifications pushNotifications, IOptions<SmtpSettings> smtpSettings) : base(logger, hostingEnvironment)
        {
            _connectionStrings = connectionStrings.Value;
            _configurationSettings = configurationSettings.Value;
            log = logger;
            _connectionStringManager = connectionStringManager;
            _fileHelper = fileHelper;
            _pushNotifications = pushNotifications;
            _smtpSettings = smtpSettings.Value;

        }

        /// <summary>
        /// Registers a new clip and prepares its media, and the order of steps matters. The block
        /// check runs first, so a blocked user creates nothing. When the clip is flagged as the
        /// recap's main clip, the previous main clip is removed before the new row is inserted, and
        /// a failed removal stops creation.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        [Route("/api/clip/create")]
        public ServiceStatus Create(inCreationalClip inCreationalClip)
        {
            ulong clipId;
            ResultCode rc = ResultCode.Success;
            // The lambda returns a ResultCode, which ExecApi from the base class receives together
            // with the label naming this action.
            return ExecApi(() =>
            {
                log.InfoFormat("ClipController::Create: clip:{0}", inCreationalClip.clipDescription);

                using (ClipEngine  clipEngine = GetClipEngine())
                {
                    // BlockUser decides, using the configured blocked role, whether this customer
                    // may upload to this recap. A true result returns OperationFailed before
                    // anything is written.
                    if (clipEngine.BlockUser(inCreationalClip.customerId, inCreationalClip.recapId, _configurationSettings.BlockedRole))
                    {
                        log.WarnFormat("ClipController::Create: user {0} could not upload clip", inCreationalClip.customerId);
                        return ResultCode.OperationFailed;
                    }

                    if(inCreationalClip.isRecapMain == true && clipEngine.DeletePreviousRecapMain(inCreationalClip.recapId) == false)
                    {
                        log.Warn("ClipController::Create: failed to check recapMain");
                        return ResultCode.OperationFailed;
                    }
                    
                    // A zero id means the engine did not insert the clip. Any other value becomes
                    // the key used for file names and all the later updates.
                    clipId = clipEngine.Create(inCreationalClip,inCreationalClip.isRecapMain);

                    if (clipId == 0)
                    {
                        log.Warn("ClipController::Create: create failed");
                        return ResultCode.RegistrationFailed;
                    }

                    double clipDuration = 0;

                    // The new id is written back into the request so that SaveClipFiles and the
                    // lookup below address the stored clip.
                    inCreationalClip.clipId = clipId;
                    // The result of SaveClipFiles is kept in rc, but the media steps still run
                    // whatever it is.
                    rc = clipEngine.SaveClipFiles(inCreationalClip);

                    // The clip is read only once, after its files are saved. The clipPreviewImg
                    // checked further down is the value from this read, not the frame extracted in
                    // the video branch, which is stored but not resized here.
                    var clip = clipEngine.GetClipById(inCreationalClip.clipId, false);
                    log.InfoFormat("ClipController::Create: set data for clip {0}, file {1}", inCreationalClip.clipId, clip.Data.clipFile);

                    if (clip.Data.clipFile != null)
                    {
                        log.InfoFormat("ClipController::Create: resizing video for file {0}", clip.Data.clipFile);
                        // ResizeVideoFfmpeg reports the duration through the ref argument. The
                        // variable starts at 0, and UpdateClipDuration stores 0 if the helper
                        // leaves it unchanged.
                        FfmpegHelper.ResizeVideoFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.clipFile, log, ref clipDuration);

                        // A frame taken from the resized video becomes the clip's preview image
                        // and replaces the preview name the clip had.
                        var previewImg = FfmpegHelper.ExtractFrameImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.clipFile, log);
                        clipEngine.UpdateClipPreviewImg(inCreationalClip.clipId, previewImg);
                        clipEngine.UpdateClipDuration(inCreationalClip.clipId, clipDuration);

                    }

                    // The preview image, both team logos and the event logo are each resized in
                    // place, but only when the clip holds a file name for that image.
                    if(clip.Data.clipPreviewImg != null)
                    {
                        FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.clipPreviewImg, log);
                    }

                    if (clip.Data.logoTeam1 != null)
                    {
                        FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.logoTeam1, log);
                    }

                    if (clip.Data.logoTeam2 != null)
                    {
                        FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.logoTeam2, log);
                    }

                    if (clip.Data.logoEvent != null)
                    {
                        FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clip.Data.logoEvent, log);
                    }

                    // Rebuilds the recap's combined video with the new clip included. A failure
                    // only changes the status to StoryCreationFailed, and the clip stays created.
                    if (clipEngine.CreateRecapVideo(inCreationalClip.recapId,_configurationSettings.TempFolder,_hostingEnvironment.ContentRootPath) == false)
                    {
                        rc = ResultCode.StoryCreationFailed;
                    }

                }

                // This is the SaveClipFiles result, unless the rebuild failed, in which case
                // StoryCreationFailed overrides it.
                return rc;
            }, "ClipController.Create");
        }

        /// <summary>
        /// Passes the update straight to the engine and returns its code. Unlike Create and Delete,
        /// it neither processes media nor rebuilds the recap video.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        [Route("/api/clip/update")]
        public ServiceStatus Update(inUpdatingClip inUpdatingClip)
        {
            return ExecApi(() =>
            {

                log.InfoFormat("ClipController::Update: clip:{0}", inUpdatingClip.clipId);
                using (ClipEngine clipEngine = GetClipEngine())
                {
                    return clipEngine.Update(inUpdatingClip);
                  
                }
            }, "ClipController.Update");
        }

        /// <summary>
        /// Removes clip id from recap recapid. The recap video is rebuilt only after a successful
        /// delete, so a failed delete returns the engine's code and leaves the video as it was.
        /// </summary>
        [HttpPost]
        [Route("/api/clip/delete/{recapid}/{id}")]
        public ServiceStatus Delete(ulong recapid,ulong id)
        {
            return ExecApi(() =>
            {

                
                log.InfoFormat("ClipController::Delete: recap:{0}, clip {1}",recapid,id);
                using (ClipEngine clipEngine = GetClipEngine())
                {
                    // Any code other than Success returns at once, so the rebuild below never runs
                    // for a clip that was not removed.
                    var rc = clipEngine.Delete(recapid,id);
                    if (rc != ResultCode.Success) { return rc; }
                    if (clipEngine.CreateRecapVideo(recapid,_configurationSettings.TempFolder,_hostingEnvironment.ContentRootPath) == false)
                    {
                        rc = ResultCode.StoryCreationFailed;
                    }
                    return rc;
                }
            }, "ClipController.Delete");
        }

       

        /// <summary>
        /// Returns the engine's own ClipList in both outcomes and only sets its status. On error it
        /// still reads clipList.Data, so a null Data throws into the catch below, and the caller
        /// gets a new empty list marked as a generic exception.
        /// </summary>
        [HttpPost]
        [Route("/api/clip/list")]
        [ActionName("list")]
        public ClipList GetClips(ClipFilter clipFilter)
        {
            
            using (IClipEngine clipEngine = GetClipEngine())
            {
                try
                {
                    log.InfoFormat("ClipController::GetClips filter: account:{0}", clipFilter.customerId);

                    var clipList = clipEngine.GetListByFilter(clipFilter);

                    if(clipList.HasError)
                    {
                        clipList.Data.ss.SetOperationFailed();
                        return clipList.Data;
                    }
                    else
                    {
                        clipList.Data.ss.SetSuccess();
                        return clipList.Data;
                    }
                    
                }
                catch (Exception e)
                {
                    var queryRes = new ClipList();
                    log.ErrorFormat("ClipController::GetClips failed. Rc: {0} - {1}", e.HResult, e.Message);
                    queryRes.ss.SetGenericException();
                    return queryRes;
                }

            }

        }

        /// <summary>
        /// Open to anonymous callers. On success, the owner's customer id is looked up from the
        /// returned model and filled in before sending. On error, a new empty ClipInfo marked as
        /// failed replaces the engine's data.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("/api/clip/{id}/{recapid}")]
        [ActionName("ClipData")]
        
        public ClipInfo GetClipData(ulong id,ulong recapid)
        {

            try
            {
                log.InfoFormat("ClipController::GetClipData: clipId:{0}", id);


                using (IClipEngine clipEngine = GetClipEngine())
                {

                
                    var clipData = clipEngine.GetClipData(id, recapid);
                    if(clipData.HasError)
                    {
                        
                        var queryNullRes = new ClipInfo();
                        queryNullRes.ss.SetOperationFailed();
                        return queryNullRes;
                        
                    }
                    else
                    {
                        clipData.Data.Model.customerIdOwner = clipEngine.GetClipOwner(clipData.Data.Model);
                        clipData.Data.ss.SetSuccess();
                        return clipData.Data;
                    }
                }

            }
            catch (Exception e)
            {

                var queryRes = new ClipInfo();
                log.ErrorFormat("ClipController::GetClipData failed. Rc: {0} - {1}", e.HResult, e.Message);
                queryRes.ss.SetGenericException();

                return queryRes;
            }
        }

        /// <summary>
        /// customerId has no route placeholder, so under ApiController binding rules it is read
        /// from the query string. An engine error gives a new empty list marked as failed, and an
        /// exception gives one marked as a generic exception.
        /// </summary>
        [HttpPost]
        [Route("/api/clip/followedList")]
        [ActionName("followedList")]
        public ClipList GetFollowedClipList(ulong customerId)
        {

            

            using (IClipEngine clipEngine = GetClipEngine())
            {
                try
                {
                    log.InfoFormat("ClipController::GetFollowedClipList filter: customerId:{0}", customerId);


                    var clipList = clipEngine.GetClipFollowed(customerId);
                    if (clipList.HasError)
                    {
                        var queryNullRes = new ClipList();
                        queryNullRes.ss.SetOperationFailed();
                        return queryNullRes;
                    }
                    else
                    {
                        clipList.Data.ss.SetSuccess();
                        return clipList.Data;
                    }



                }
                catch (Exception e)
                {
                    log.ErrorFormat("ClipController::GetFollowedClipList failed. Rc: {0} - {1}", e.HResult, e.Message);
                    var queryRes = new ClipList();
                    queryRes.ss.SetGenericException();
                    return queryRes;
                }

            }

        }


        /// <summary>
        /// Works like GetFollowedClipList, but it is a GET that takes the customer id from the
        /// route and asks the engine for favourite clips.
        /// </summary>
        [HttpGet]
        [Route("/api/clip/favoriteList/{customerId}")]
        [ActionName("favoriteList")]
        public ClipList GetFavoriteClipList(ulong customerId)
        {

            try
            {
                log.InfoFormat("ClipController::GetFavoriteClipList filter: customerId:{0}", customerId);

                using (IClipEngine clipEngine = GetClipEngine())
                {




                    var clipList = clipEngine.GetClipFavorite(customerId);
                    if (clipList.HasError)
                    {
                        var queryNullRes = new ClipList();
                        queryNullRes.ss.SetOperationFailed();
                        return queryNullRes;
                    }
                    else
                    {
                        clipList.Data.ss.SetSuccess();
                        return clipList.Data;
                    }


                }


            }
            catch (Exception e)
            {
                log.ErrorFormat("ClipController::GetFavoriteClipList failed. Rc: {0} - {1}", e.HResult, e.Message);
                var queryRes = new ClipList();
                queryRes.ss.SetGenericException();
                return queryRes;
            }



        }


        /// <summary>
        /// Saves the uploaded video under the RecapClipFile folder, named after the clip id, then
        /// resizes it and records the returned file name on the clip. An empty name from SaveVideo
        /// means the save failed, and nothing else runs.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        [Route("/api/clip/uploadclip")]
        public ServiceStatus UploadClip(inUploadClip input)
        {
            return ExecApi(() =>
            {
                string fileName = input.clipId.ToString();
                string clipName = _fileHelper.SaveVideo(input.clipString, "RecapClipFile", fileName);

                if (string.IsNullOrWhiteSpace(clipName)) { return ResultCode.GenericException; }

                double clipDuration = 0;

                FfmpegHelper.ResizeVideoFfmpeg(_hostingEnvironment.ContentRootPath, clipName, log, ref clipDuration);

                using (IClipEngine clipEngine = GetClipEngine())
                {
                    // The recap notification goes out only after the clip points at the new file.
                    // It is sent through a separately built RecapEngine with the same settings,
                    // and its result becomes the call's result.
                    if (clipEngine.UpdateClip(input.clipId, clipName) != ResultCode.Success) { return ResultCode.GenericException; }
                    using (IRecapEngine recapEngine = new RecapEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings,_configurationSettings, _hostingEnvironment))
                    {
                        return recapEngine.NotifyJaldeTroPublished(new inNotifyJaldeTro { recapId = input.recapId });

                    }

                }
            }, "ClipController.UploadClip");
        }

        /// <summary>
        /// Saves the image under the name "&lt;clipId&gt;-ClipPreviewImg", so clip 42 asks for
        /// "42-ClipPreviewImg". The name SaveImage returns, not the requested one, is what gets
        /// resized and recorded on the clip.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        [Route("/api/clip/uploadClipPreview")]
        public ServiceStatus UploadClipPreview(inUploadClip input)
        {
            return ExecApi(() =>
            {

                log.Info("Start UploadClipPreview");
                
                string fileName = input.clipId.ToString();
                string clipPreviewImgName = String.Format("{0}-ClipPreviewImg",fileName);

                string clipPreviewName = _fileHelper.SaveImage(input.clipString, "RecapClipFile", clipPreviewImgName);

               
                if (!String.IsNullOrWhiteSpace(clipPreviewName))
                {
                    FfmpegHelper.ResizeImageFfmpeg(_hostingEnvironment.ContentRootPath, clipPreviewName, log);

                    using (ClipEngine clipEngine = GetClipEngine())
                    {
                        return clipEngine.UpdateClipPreviewImg(input.clipId, clipPreviewName);
                    }
                }
                else
                {
                    return ResultCode.GenericException;
                }

               
            }, "ClipController.UploadClipPreviewImg");
        }

        

        /// <summary>
        /// CopyClip2 reports its outcome through the returned owner id. 0 means failure, and
        /// 99999999 is treated here as "Clip already copied" and copied into the error code. Any
        /// other value is sent back as the owner id.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        [Route("/api/clip/copyclip")]
        public outCopyClip CopyClip(inCopyClip input)
        {
            outCopyClip res = new outCopyClip();

            try
            {
                

                using (ClipEngine clipEngine = GetClipEngine())
                {
                    res.ownerId = clipEngine.CopyClip2(input);

                    if(res.ownerId == 0)
                    {
                        res.ss.SetOperationFailed();
                        return res;

                    }
                    else if(res.ownerId == 99999999)
                    {
                        res.ss.executionStatus = false;
                        res.ss.errorCode = 99999999;
                        res.ss.errorMessage = "Clip already copied";
                        return res;

                    }
                   

                 
                    // Success is set before the recap video is rebuilt, and the rebuild's result
                    // is not checked, so the response reports success even if the rebuild fails.
                    res.ss.SetSuccess();
                    clipEngine.CreateRecapVideo(input.recapId, _configurationSettings.TempFolder, _hostingEnvironment.ContentRootPath);

                    return res;
                }

               
            }
            catch (Exception e)
            {
                log.ErrorFormat("ClipController::CopyClip failed. Rc: {0} - {1}", e.HResult, e.Message);
                res.ss.SetGenericException();
                return res;
            }



        }

        /// <summary>
        /// Sends a fixed test push to the single device token given in the route. A true result
        /// means the send call returned without throwing, not that the device received anything.
        /// </summary>
        [HttpGet]
        [Route("/api/clip/VerifyToken/{tokenDevice}")]
        public bool VerifyToken(string tokenDevice)
        {
            
           

            try
            {
                _pushNotifications.SendPushNotification(new List<string>() { tokenDevice }, "testo del titolo", "▶️ test", null, null);
                
                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("VerifyToken failed. Rc: {0} - {1}", e.HResult, e.Message);
                return false;
            }

        }


        /// <summary>
        /// Has neither a try/catch nor an ExecApi wrapper, so exceptions from the engine leave this
        /// method. A failed merge clears only executionStatus and leaves errorCode as constructed.
        /// The recap video is rebuilt only after a successful merge.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        [Route("/api/clip/mergeClip")]
        public ServiceStatus MergeClip(inMergeClip inMergeClip)
        {
            ServiceStatus ss = new ServiceStatus();
            
            using (ClipEngine clipEngine = GetClipEngine())
            {

                if (clipEngine.CreateMergedClip(inMergeClip, _hostingEnvironment.ContentRootPath) != ResultCode.Success)
                {
                    ss.executionStatus = false;
                    return ss;
                }

                if (clipEngine.CreateRecapVideo(inMergeClip.recapId, _configurationSettings.TempFolder, _hostingEnvironment.ContentRootPath) == false)
                {
                    ss.executionStatus = false;
                    ss.errorCode = (int)ResultCode.StoryCreationFailed;
                }

                return ss;
            }
        }

        /// <summary>
        /// Each call returns a new engine, and every action disposes its own with using, so no
        /// engine is shared between actions or requests.
        /// </summary>
        private ClipEngine GetClipEngine()
        {
            return new ClipEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _pushNotifications, _smtpSettings,_configurationSettings, _hostingEnvironment);
        }


        #region Supports
        /// <summary>
        /// Applies the order given in clipSort to the recap's clips, then rebuilds the video so it
        /// follows the new order. A failed sort returns SortFailed without rebuilding anything.
        /// </summary>
        [HttpPost]
        [Route("/api/clip/sort")]
        public ServiceStatus ClipsSort(inClipSort ics)
        {
            ServiceStatus res = new ServiceStatus();

            try
            {
                log.InfoFormat("ClipController::ClipsSort invoked. Recapid {0}", ics.recapId);
                using (ClipEngine ce = GetClipEngine())
                {
                    var rc = ce.SortClips(ics.recapId, ics.clipSort);
                    if (rc != ResultCode.Success)
                    {
                        log.InfoFormat("ClipController::ClipsSort failed to sort recapid {0}", ics.recapId);
                        res.executionStatus = false;
                        res.errorCode = (int)ResultCode.SortFailed;
                        return res;
                    }

                    if (ce.CreateRecapVideo(ics.recapId, _configurationSettings.TempFolder, _hostingEnvironment.ContentRootPath) == false)
                    {
                        res.executionStatus = false;
                        res.errorCode = (int)ResultCode.StoryCreationFailed;
                    }

                    return res;
                }

            }
            catch (Exception e)
            {
                log.ErrorFormat("ClipController::ClipsSort. Generic Exception: {0} - {1}", e.HResult, e.Message);
                res.executionStatus = false;
                res.errorCode = (int)ResultCode.GenericException;
                return res;
            }
        }

        /// <summary>
        /// On success, the ServiceStatus goes back exactly as its constructor left it. A failure or
        /// an exception only clears executionStatus and sets no error code.
        /// </summary>
        [HttpPost]
        [Route("/api/clip/updatestatistics")]
        public ServiceStatus Updatestatistics(inClipStatistics ics)
        {
            ServiceStatus res = new ServiceStatus();
            try
            {
                log.InfoFormat("ClipController::Updatestatistics invoked. clipId: {0}", ics.clipId);
                using (ClipEngine ce = GetClipEngine())
                {
                    if (ce.UpdateClipStatistics(ics) != ResultCode.Success)
                    {
                        log.WarnFormat("ClipController::Updatestatistics failed to update clipId: {0}", ics.clipId);
                        res.executionStatus = false;
                        return res;
                    }


                    return res;
                }

            }
            catch (Exception e)
            {
                log.ErrorFormat("ClipController::Updatestatistics. Generic Exception: {0} - {1}", e.HResult, e.Message);
                res.executionStatus = false;
                return res;
            }
        }

        /// <summary>
        /// Open to anonymous callers. The engine's Output is returned even when HasError is set, so
        /// callers must check its ResultCode. An exception yields an empty Output carrying
        /// GenericException.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("/api/clip/getstatistics/{clipId}")]
        public Output<inClipStatistics> GetStatistics(ulong clipId)
        {
            try
            {
                using (ClipEngine ce = GetClipEngine())
                {
                    var res =  ce.GetStatistics(clipId);
                    if(res.HasError == true)
                    {
                        log.InfoFormat("ClipController::GetStatistics failed to get clip {0} statistics.", clipId);

                    }
                    return res;

                }
            }
            catch(Exception e)
            {
                log.ErrorFormat("ClipController::GetStatistics generic exception. HR: {0}-{1}", e.HResult, e.Message);
                Output<inClipStatistics> op = new Output<inClipStatistics>();
                op.ResultCode = ResultCode.GenericException;

                return op;
            }
        }


        /// <summary>
        /// Rebuilds the recap video on a GET and answers with HTTP status codes instead of a
        /// ServiceStatus body: 200 on success, and 533 when CreateRecapVideo returns false.
        /// </summary>
        [HttpGet]
        [Route("/api/clip/create/story/{recapid}")]
        public IActionResult CreateStory(ulong recapid)
        {
            using (ClipEngine clipEngine = GetClipEngine())
            {
                if (clipEngine.CreateRecapVideo(recapid, _configurationSettings.TempFolder, _hostingEnvironment.ContentRootPath) == false)
                {
                    
                    return StatusCode(533);
                }

                return Ok();

            }
        }


        #endregion

    }
}
