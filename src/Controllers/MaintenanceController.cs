/*
 * Offers banner maintenance endpoints that save, fetch and remove a banner. Each action builds its
 * own MaintenanceEngine from the default connection string and the injected services and disposes
 * it when the action ends. Errors are caught and logged per action and reported in that action's
 * own response shape: executionStatus false for save and remove, and a BannerIn with empty uri and
 * bannerImage for fetch.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using recapweb.Models;
using recapweb.Helper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Authorization;
using System.Diagnostics.Contracts;


namespace recapweb.Controllers
{

    /// <summary>
    /// Responses are declared as JSON. Because Authorize sits on the class and no action carries
    /// AllowAnonymous, all three banner endpoints need an authenticated caller.
    /// </summary>
    [EnableCors]
    [Produces("application/json")]
    [Route("api/[controller]")]
    [ApiController]
	[Authorize]
	public class MaintenanceController : ControllerBase
    {
        private ILoggerManager log;
        private readonly ConnectionStrings _connectionStrings;
        private readonly ConfigurationSettings _configurationSettings;
        private readonly IFileHelper _fileHelper;
        private readonly IConnectionStringManager _connectionStringManager;
        private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;


        /// <summary>
        /// Stores the injected services and unwraps the two IOptions values once, for use by the
        /// MaintenanceEngine built in each action.
        /// </summary>
        public MaintenanceController(IOptions<ConnectionStrings> connectionStrings, IOptions<ConfigurationSettings> configurationSettings, ILoggerManager logger, IFileHelper fileHelper,
            IConnectionStringManager connectionStringManager, Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment) 
        {
            log = logger;
            _configurationSettings = configurationSettings.Value;
            _connectionStrings = connectionStrings.Value;
            _fileHelper = fileHelper;
            _connectionStringManager = connectionStringManager;
            _hostingEnvironment = hostingEnvironment;
        }


        [EnableCors]
        [HttpPost]
        [Route("/api/maintenance/banner/add")]
        [ActionName("banneradd")]
        public ServiceStatus AddBanner([FromBody] BannerIn bin)
        {
            ServiceStatus ss = new ServiceStatus();
            try
            {
                using (MaintenanceEngine maintenanceEngine = new MaintenanceEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _hostingEnvironment))
                {
                    // SaveBanner reports its outcome as a bool. False becomes executionStatus
                    // false, with nothing logged here.
                    if (maintenanceEngine.SaveBanner(bin) == false)
                    {
                        ss.executionStatus = false;
                        return ss;
                    }
                }
                // Success is set only after the using block has disposed the engine, so the status
                // is reported as true only if both the save and the disposal completed without an
                // exception.
                ss.executionStatus = true;
                return ss;
                
            }
            catch (Exception ex)
            {
                log.ErrorFormat("MaintenanceController::AddBanner Error saving banner. HR: {0}-{1}", ex.HResult, ex.Message);
                ss.executionStatus = false;
                return ss;
            }
        }
       
       

        [EnableCors]
        [HttpGet]
        [Route("/api/maintenance/banner/get/{id}")]
        [ActionName("bannerget")]
        public BannerIn GetBanner(ulong id)
        {
            log.InfoFormat("MaintenanceController::GetBanner invoked. Clip {0}",id);
            try
            {
                using (MaintenanceEngine maintenanceEngine = new MaintenanceEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _hostingEnvironment))
                {
                    return (maintenanceEngine.GetBanner(id));
                }

              
            }
            catch (Exception e)
            {
                log.ErrorFormat("MaintenanceController::GetBanner error getting banner. HR {0}-{1}", e.HResult, e.Message);
                // A failed fetch still returns a BannerIn with empty strings instead of an error
                // status, so the caller sees a banner with no link or image.
                return new BannerIn { uri = "", bannerImage = "" };
            }
        }

        /// <summary>
        /// Removal is reached with GET and the banner id in the path.
        /// </summary>
        [EnableCors]
        [HttpGet]
        [Route("/api/maintenance/banner/remove/{id}")]
        public ServiceStatus RemoveBanner(ulong id)
        {
            log.InfoFormat("MaintenanceController::RemoveBanner invoked. Clip {0}", id);
           

            try
            {
                using (MaintenanceEngine maintenanceEngine = new MaintenanceEngine(_connectionStrings.DefaultConnection, log, _connectionStringManager, _fileHelper, _hostingEnvironment))
                {
                    // The engine's ServiceStatus is returned unchanged. Only an exception produces
                    // the controller's own executionStatus false reply.
                    return(maintenanceEngine.RemoveBanner(id));
                }
                

          
            }
            catch (Exception e)
            {
                log.ErrorFormat("MaintenanceController::RemoveBanner error HR {0}-{1}", e.HResult, e.Message);
                return new ServiceStatus { executionStatus = false };
            }
        }
    }
}
