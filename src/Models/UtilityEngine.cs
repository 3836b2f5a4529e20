/*
 * Serves callers in three independent ways over the recapweb database and disk: reading and
 * storing the counters in the sequences table that hand out new ids, picking a random set of
 * recaps through optional filters, and deleting leftover clip list files from the temp folder. Ids
 * take two calls in order: GetSequence reads the next value, then UpdateSequence stores it once it
 * is used. The recap query is built step by step from the filter, with every value bound as a
 * parameter, and errors become logs and result codes rather than exceptions.
 */
using MySql.Data.MySqlClient;
using recapweb.Common;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using recapweb.Notifications;
using System.Text;

namespace recapweb.Models
{
    /// <summary>
    /// Id sequences (table sequences, ids of SequenceId), random recap suggestions and clean-up of
    /// the files left on the server.
    /// </summary>
    public class UtilityEngine : RecapwebDBEngine
    {
        private readonly ILoggerManager log;
        private readonly IFileHelper fileHelper;
        private readonly ConfigurationSettings _configurationSettings;

        public UtilityEngine(string connectionString, ILoggerManager logger, IConnectionStringManager connectionStringManager,
            IFileHelper fileHelper, IPushNotifications pushNotifications, SmtpSettings smtpSettings, ConfigurationSettings configurationSettings,
            Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment)
            : base(connectionString, logger, connectionStringManager)
        {
            log = logger;
            this.fileHelper = fileHelper;
            _configurationSettings = configurationSettings;
        }

        /// <summary>
        /// Next free id of the sequence (last stored value + 1); nothing is reserved until
        /// UpdateSequence stores it. 0 means failure.
        /// </summary>
        public ulong GetSequence(ulong sequenceId)
        {
            log.InfoFormat("UtilityEngine::GetSequence sequenceId: {0}", sequenceId);
            // The increment happens in SQL and the stored value is not changed here: with
            // sequenceValue 41 the call returns 42.
            ulong next = (ulong)ExecuteScalar<long>("SELECT sequenceValue + 1 FROM sequences WHERE sequenceId = @sequenceId",
                new MySqlParameter("@sequenceId", sequenceId));
            // This only logs. The 0 is returned as it is, so callers must test for it before using
            // the value as an id.
            if (next == 0)
            {
                log.WarnFormat("UtilityEngine::GetSequence sequence {0} not read", sequenceId);
            }
            return next;
        }

        /// <summary>
        /// Stores value as the last used id of the sequence.
        /// </summary>
        public ResultCode UpdateSequence(ulong sequenceId, ulong value)
        {
            log.InfoFormat("UtilityEngine::UpdateSequence sequenceId: {0}, value: {1}", sequenceId, value);
            // Writes the absolute value, not an increment, so storing the number GetSequence
            // returned makes the next GetSequence return that number plus one.
            ResultCode rc = ExecuteCommand("UPDATE sequences SET sequenceValue = @value WHERE sequenceId = @sequenceId",
                new MySqlParameter("@value", value), new MySqlParameter("@sequenceId", sequenceId));
            if (rc != ResultCode.Success)
            {
                log.WarnFormat("UtilityEngine::UpdateSequence sequence {0} not updated: {1}", sequenceId, rc);
            }
            return rc;
        }

        /// <summary>
        /// Up to 10 random recaps, without the excluded ids, of the given customer and category when
        /// set, and only of official channels (owner role Official) when asked.
        /// </summary>
        public Output<RecapList> GetRecapListRandom(CustomerRecapsExclude filter)
        {
            Output<RecapList> output = new Output<RecapList>();
            try
            {
                log.InfoFormat("UtilityEngine::GetRecapListRandom customerId: {0}, categoryId: {1}, exclude: {2}, officialChannels: {3}",
                    filter.customerId, filter.categoryId, filter.recapIdsExclude == null ? "" : string.Join(",", filter.recapIdsExclude), filter.officialChannels);
                // WHERE 1 = 1 lets every optional filter below be appended as " AND ..." without
                // tracking which condition comes first. The join on customer is what makes the
                // owner's roleId available to the official-channel filter.
                StringBuilder sql = new StringBuilder("SELECT r.* FROM recaps r INNER JOIN customer c ON c.customerId = r.customerId WHERE 1 = 1");
                List<MySqlParameter> param = new List<MySqlParameter>();
                if (filter.customerId.HasValue)
                {
                    sql.Append(" AND r.customerId = @customerId");
                    param.Add(new MySqlParameter("@customerId", filter.customerId.Value));
                }
                if (filter.categoryId.HasValue)
                {
                    sql.Append(" AND r.categoryId = @categoryId");
                    param.Add(new MySqlParameter("@categoryId", filter.categoryId.Value));
                }
                if (filter.officialChannels)
                {
                    sql.Append(" AND c.roleId = @roleId");
                    param.Add(new MySqlParameter("@roleId", (int)CustomerRoleId.Official));
                }
                if (filter.recapIdsExclude != null && filter.recapIdsExclude.Count > 0)
                {
                    // One placeholder per excluded id keeps the values out of the SQL text:
                    // excluding [7, 9] appends "NOT IN (@exclude0, @exclude1)" with @exclude0 = 7
                    // and @exclude1 = 9. An empty list is skipped because "NOT IN ()" is not valid
                    // SQL.
                    sql.Append(" AND r.recapId NOT IN (" + string.Join(", ", filter.recapIdsExclude.Select((id, i) => "@exclude" + i)) + ")");
                    param.AddRange(filter.recapIdsExclude.Select((id, i) => new MySqlParameter("@exclude" + i, id)));
                }
                // RAND() shuffles all matching rows before LIMIT keeps ten. Each call can
                // therefore return a different set, and fewer than ten when fewer rows match.
                sql.Append(" ORDER BY RAND() LIMIT 10");

                using (MySqlDataReader rdr = GetDataFor(sql.ToString(), param.ToArray()))
                {
                    while (rdr.Read())
                    {
                        output.Data.entities.Add(RecapHelper.ConvertFrom(rdr));
                    }
                    rdr.Close();
                }
                // Runs after the reader is closed and the list is complete, once over all loaded
                // recaps.
                RecapHelper.LoadRecapFile(fileHelper, output.Data.entities, _configurationSettings.WebPath);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("UtilityEngine::GetRecapListRandom HR: {0}, Msg: {1}", ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
                // Rows read before the exception stay in entities, so callers must go by the
                // result code and not by whether the list is empty.
                output.Data.ss.SetGenericException();
            }

            return output;
        }

        /// <summary>
        /// Deletes the story clip lists ("&lt;guid&gt;.txt") that ClipEngine.CreateRecapVideo leaves
        /// in the temp folder.
        /// </summary>
        public void PulisciFilesServer()
        {
            try
            {
                string tempFolder = _configurationSettings.TempFolder;
                log.InfoFormat("UtilityEngine::PulisciFilesServer folder: {0}", tempFolder);
                int deleted = 0;
                foreach (string file in Directory.EnumerateFiles(tempFolder, "*.txt"))
                {
                    // Only names made of exactly 32 hex digits, the "N" Guid format, are deleted.
                    // A name like notes.txt, or a Guid written with hyphens, is kept.
                    if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _))
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                log.InfoFormat("UtilityEngine::PulisciFilesServer deleted {0} files", deleted);
            }
            catch (Exception ex)
            {
                // An exception stops the loop: files already removed stay removed, the rest wait
                // for the next call, and the deleted count is not logged.
                log.ErrorFormat("UtilityEngine::PulisciFilesServer HR: {0}, Msg: {1}", ex.HResult, ex.Message);
            }
        }
    }
}
