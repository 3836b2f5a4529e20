/*
 * Manages one banner per clip in the clipsbanner table on top of the base database engine. Saving
 * writes the image through the file helper and then upserts the uri and file path. Reading returns
 * the stored uri plus a web path for the file. Removal blanks the row and then deletes the image
 * file under the content root. Every method catches exceptions, logs them and returns a failure
 * value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.Common;
using Microsoft.AspNetCore.Hosting;
using System.Text.Json;
using MySql.Data;
using MySql.Data.MySqlClient;
using recapweb.Interfaces;
using recapweb.Helper;
using recapweb.Models.DataBase;

namespace recapweb.Models
{
    /// <summary>
    /// ExecuteCommand and GetDataFor are inherited from RecapwebDBEngine and run the parameterized
    /// SQL used below.
    /// </summary>
    public class MaintenanceEngine : RecapwebDBEngine
    {
        ILoggerManager log;
        string connectionString;
        IFileHelper _fileHelper = null!;
        IHostingEnvironment _hostingEnvironment = null!;



        /// <summary>
        /// The connection string and logger go both to the base engine and to local fields.
        /// </summary>
        public MaintenanceEngine(
            string connectionString, 
            ILoggerManager logger, 
            IConnectionStringManager connectionStringManager, 
            IFileHelper fileHelper, 
            IHostingEnvironment hostingEnvironment) : base(connectionString, logger, connectionStringManager)
        {
            log = logger;
            this.connectionString = connectionString;
            _fileHelper = fileHelper;
            _hostingEnvironment = hostingEnvironment;
        }



 

               /// <summary>
               /// Returns true only when the row write reports Success; any exception is logged
               /// and gives false.
               /// </summary>
               public bool SaveBanner(BannerIn bin)
        {
            try
            {

                log.InfoFormat("MaintenanceEngine::SaveBanner Banner clip {0}, Uri: {1}", bin.clipId, bin.uri);

                // Save banner image file
                string filePath = _fileHelper.SaveImage(bin.bannerImage, "BannerFile", $"banner{bin.clipId}");

                // When clipId hits an existing key, the row's uri and filepath are overwritten.
                // Saving twice for clip 7 leaves one row with the latest values.
                string query = "INSERT INTO clipsbanner (clipId, uri, filepath) VALUES (@clipId, @uri, @filepath) ON DUPLICATE KEY UPDATE uri = @uri, filepath = @filepath";
                var parameters = new List<MySqlParameter>();
                parameters.Add(new MySqlParameter("@clipId", bin.clipId));
                parameters.Add(new MySqlParameter("@uri", bin.uri));
                parameters.Add(new MySqlParameter("@filepath", filePath));

                // The image is already on disk here, so a failed row write still leaves the saved
                // file in place.
                ResultCode res = ExecuteCommand(query, parameters.ToArray());
                if(res != ResultCode.Success)
                {
                    log.WarnFormat("MaintenanceEngine::SaveBanner Error saving banner");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("MaintenanceEngine::SaveBanner Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Never returns null: with no row, a blanked row or an exception, the caller gets a
        /// BannerIn whose fields were never filled from the table.
        /// </summary>
        public BannerIn GetBanner(ulong clipId)
        {

            BannerIn bannerIn = new BannerIn();
            string file = "";
            try
            {
                log.InfoFormat("MaintenanceEngine::GetBanner invoked. clipId {0}", clipId);

                string query = "SELECT * FROM clipsbanner WHERE clipId = @clipId";
                using (MySqlDataReader reader = GetDataFor(query, new MySqlParameter("@clipId", clipId)))
                {

                    // A row whose uri has one character or none, as RemoveBanner leaves it, counts
                    // as no banner. In that case clipId, uri and file stay unset.
                    if (reader.Read() && reader["uri"].ToString().Length > 1)
                    {
                        bannerIn.clipId = Convert.ToUInt64(reader["clipId"]);
                        bannerIn.uri = reader["uri"].ToString();
                        file = reader["filepath"].ToString();
                    }

                    log.InfoFormat("MaintenanceEngine::GetBanner filepath {0}", file);
                    // bannerPath is only built for the log and is never checked for existence.
                    string bannerPath = Path.Combine(_hostingEnvironment.ContentRootPath, file);
                    log.InfoFormat("MaintenanceEngine::GetBanner banner file {0}", bannerPath);
                    // This is set even with no banner, when file is empty and the result is just
                    // ClipHelper.WebPath.
                    bannerIn.bannerImage = ClipHelper.WebPath + file;

                }

                return bannerIn;

            }
            catch (Exception ex)
            {
                log.ErrorFormat("MaintenanceEngine::GetBanner Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                return bannerIn;

            }

        }

        /// <summary>
        /// The row is blanked rather than deleted, so a later GetBanner fails its uri length check
        /// and reports no banner.
        /// </summary>
        public ServiceStatus RemoveBanner(ulong id)
        {
            ServiceStatus status = new ServiceStatus();
            try
            {
                log.InfoFormat("MaintenanceEngine::RemoveBanner invoked. clipId {0}", id);

                string query = "UPDATE clipsbanner SET uri = '', filepath = '' WHERE clipId = @clipId";
                ResultCode res = ExecuteCommand(query, new MySqlParameter("@clipId", id));
                if(res != ResultCode.Success)
                {
                    log.WarnFormat("MaintenanceEngine::error removing banner {0}", id);
                    status.executionStatus = false;
                    return status;
                }

                // The path is rebuilt as BannerFile/banner{id}.jpg under the content root, which
                // is the name given to SaveImage plus a .jpg extension.
                string folder = Path.Combine(_hostingEnvironment.ContentRootPath, "BannerFile");
                folder = Path.Combine(folder, $"banner{id}.jpg");
                log.InfoFormat("MaintenanceEngine::RemoveBanner delete file: {0}", folder);
                // This runs only after the row update succeeded. An exception from the delete is
                // caught below and turns the status to false even though the row is already blank.
                File.Delete(folder);

                // executionStatus keeps whatever ServiceStatus starts with; only the failure paths
                // set it to false.
                return status;

            }
            catch (Exception ex)
            {
                log.ErrorFormat("MaintenanceEngine::RemoveBanner Generic Exception: {0}-{1}", ex.HResult, ex.Message);
                status.executionStatus = false;
                return status;

            }
        }

        
    }
}
