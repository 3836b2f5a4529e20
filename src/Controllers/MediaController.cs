/*
 * Serves stored story videos by recap id and offers an endpoint that sends a test mail with the
 * configured SMTP settings. Streaming is open to anonymous callers, while the mail test needs an
 * authenticated one.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using recapweb.Models;
using System;
using HtmlAgilityPack;
using Newtonsoft.Json;
using recapweb.Helper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Authorization;
using System.IO;
using Microsoft.AspNetCore.Cors;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;


namespace recapweb.Controllers
{
	[EnableCors]
	[Route("api/[controller]")]
	[ApiController]
	[Authorize]
	public class MediaController : ControllerBase
    {
        private ILoggerManager log;
        private readonly ConfigurationSettings _configurationSettings;
		private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;
		private readonly SmtpSettings _smtpSettings;

		public MediaController(IOptions<ConfigurationSettings> configurationSettings, ILoggerManager logger, Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment,
			IOptions<SmtpSettings> smtpSettings)
        {
            log = logger;
            _configurationSettings = configurationSettings.Value;
			_hostingEnvironment = hostingEnvironment;
			_smtpSettings = smtpSettings.Value;

        }
		[AllowAnonymous]
		[HttpGet]
		[Route("/api/media/story/{recapid}")]
		public FileResult StreamMediaFile(ulong recapid)
		{
			try
			{
                // The file is looked up by recap id under the stories folder of the content root.
                // For recapid 42, the path is ContentRootPath/stories/42.mp4. Because the id is a
                // ulong, the file name can only be digits.
                var path = Path.Combine(
				   _hostingEnvironment.ContentRootPath,"stories");
                path = Path.Combine(path, recapid.ToString() + ".mp4");
				// Range processing is enabled, so clients can request byte ranges to seek. The
				// file is read only when the result runs after this method returns, so the catch
				// covers only building the path and the result.
				return PhysicalFile(path, "video/mp4", true);
			}
            catch (Exception ex)
            {
                log.ErrorFormat("MediaController::StreamMediaFile exception: {0}-{1}", ex.HResult, ex.Message);
                return null;
            }
		}

		[HttpGet]
		[Route("/api/media/mail/test")]
		public IActionResult TestMail()
		{			
			// Sends a fixed message to a fixed recipient. A false result from MailHelper.SendMail
			// becomes 400 BadRequest, and anything else becomes 200 Ok.
			if (!MailHelper.SendMail(log, _smtpSettings, "test.user@mail.example", "Test recap mail", "Verifica OVH"))
			{
				return BadRequest("Mail send failed");
			}
			return Ok("Mail send");
		}
	}
}
