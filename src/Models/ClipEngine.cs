using MimeKit;
using MySql.Data.MySqlClient;
using recapweb.Controllers;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using recapweb.Notifications;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace recapweb.Models;

using recapweb.Common;
using recapweb.Extensions;

/// <summary>
/// Inherits GetDataFor, ExecuteCommand, ExecuteScalar and ConnectionStringManager from
/// RecapwebDBEngine, so every query in this class runs through the base engine's connection
/// handling.
/// </summary>
public class ClipEngine : RecapwebDBEngine, IClipEngine
{
    private readonly ILoggerManager log;
    private readonly IFileHelper fileHelper;
    /// <summary>
    /// Kept so the class can build sibling engines (UtilityEngine, HashtagEngine, RecapEngine) with
    /// the same settings it was given.
    /// </summary>
    private readonly string connectionString;
    private readonly IPushNotifications pushNotifications;
    private readonly SmtpSettings _smtpSettings;
    private readonly ConfigurationSettings _configurationSettings;
    /// <summary>
    /// Read from the base class's ConnectionStringManager property after the base constructor has
    /// run, and passed on to the UtilityEngine and RecapEngine instances this class creates.
    /// </summary>
    private readonly IConnectionStringManager _connectionStringManager;
    /// <summary>
    /// Passed through unchanged to the sibling engines; this class does not read it itself.
    /// </summary>
    protected Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;


    public ClipEngine(string connectionString, ILoggerManager logger, IConnectionStringManager connectionStringManager
                            , IFileHelper fileHelper, IPushNotifications pushNotifications, SmtpSettings smtpSettings,
                                                                                ConfigurationSettings configurationSettings,
                                                                                Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment)
    : base(connectionString, logger, connectionStringManager)
    {
        log = logger;
        this.fileHelper = fileHelper;
        this.connectionString = connectionString;
        this.pushNotifications = pushNotifications;
        this._smtpSettings = smtpSettings;
        this._configurationSettings = configurationSettings;
        _connectionStringManager = this.ConnectionStringManager;
        this._hostingEnvironment = hostingEnvironment;
    }
    /// <summary>
    /// Builds a new UtilityEngine on each call; callers wrap it in a using block so it is disposed
    /// right after the sequence read or update it was needed for.
    /// </summary>
    private UtilityEngine GetUtilityEngine()
    {
        return new UtilityEngine(connectionString, log, _connectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
    }

    /// <summary>
    /// Nothing to release here beyond what the base engine handles.
    /// </summary>
    protected override void OnDispose()
    { }


    /// <summary>
    /// Returns true when the customer must be blocked from the recap: when they do not own the
    /// recap (unless their role is InfluencerVisitatore) or when their role equals blockRole. For
    /// example, a non-owner whose role is InfluencerVisitatore and differs from blockRole gets
    /// false, while an owner whose role equals blockRole gets true.
    /// </summary>
    public bool BlockUser(ulong customerId, ulong recapId, Int32 blockRole)
    {
        // Starts at blockRole so that a customer with no customer row ends up blocked by the final
        // role comparison.
        int roleId = blockRole;
        log.InfoFormat("ClipEngine::BlockUser invoked. Customer {0}, Blocked role {1}", customerId, blockRole);
        try
        {
            string query = "SELECT roleId FROM customer WHERE customerId = @customerId";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
            {
                // Only the first row is read; with no row roleId keeps the blockRole default.
                if (rdr.Read())
                {
                    roleId = Convert.ToInt32(rdr["roleId"]);
                }
                rdr.Close();
            }
            // verifico se sono l'owner del recap
            query = "SELECT status FROM recaps WHERE recapId = @recapId AND customerId = @customerId";
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            bool blocked = false;
            mysqlParamList.Add(new MySqlParameter("@recapId", recapId));
            mysqlParamList.Add(new MySqlParameter("@customerId", customerId));
            using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
            {
                // No recap row with this id and customer means the customer is not the owner,
                // which blocks them.
                if (!rdr.HasRows)
                {
                    blocked = true;
                }
                rdr.Close();
            }
            // This role skips the ownership rule but can still be blocked by the role comparison
            // below.
            if (roleId == (int)CustomerRoleId.InfluencerVisitatore)
            {
                blocked = false;
            }
            return blocked || roleId == blockRole;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::BlockUser exception HR: {0}-{1}", ex.HResult, ex.Message);
            // Any failure during the checks is treated as blocked rather than allowed.
            return true;
        }
    }
    /// <summary>
    /// Returns the new clip id, or 0 when the id sequence, the insert, a hashtag link or any later
    /// step fails. isMainClip forces the clip to the top of the recap and suppresses the live
    /// notifications sent at the end.
    /// </summary>
    public ulong Create(inCreationalClip inData, bool isMainClip)
    {
        try
        {
            log.InfoFormat("ClipEngine::Create invoked. Recapid {0}, live_notification {1}", inData.recapId, inData.live_notification);
            StringBuilder query = new StringBuilder();
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();

            // Left null when the recap row is missing or the column is NULL; null turns off the
            // top placement below and the re-sort after the insert.
            bool? addClipOnTop = null;
            bool? sortByMostRecent = null;

            query.Append("SELECT isAddClipOnTop, isSortByMostRecent FROM recaps WHERE recapId = @recapid");
            mysqlParamList.Clear();
            mysqlParamList.Add(new MySqlParameter("@recapid", inData.recapId));
            using (MySqlDataReader rdr = GetDataFor(query.ToString(), mysqlParamList.ToArray()))
            {
                if (rdr.Read())
                {
                    addClipOnTop = rdr[0] != DBNull.Value ? Convert.ToBoolean(rdr[0]) : default(bool?);
                    sortByMostRecent = rdr[1] != DBNull.Value ? Convert.ToBoolean(rdr[1]) : default(bool?);
                }
                rdr.Close();
            }

            int newOrder = 0;
            // Top placement shifts every clip of the recap down by one and keeps newOrder at 0.
            // Otherwise the clip goes after the current maximum: zorders 0..4 give 5, and an empty
            // recap (MAX is NULL) gives 0.
            if (isMainClip || (addClipOnTop.HasValue && addClipOnTop.Value))
            {
                ExecuteCommand("UPDATE clips SET zorder = zorder + 1 WHERE recapId = " + inData.recapId.ToString());
            }
            else
            {
                query.Clear();
                query.Append("SELECT MAX(zorder) FROM clips WHERE recapId = @recapid");
                mysqlParamList.Clear();
                mysqlParamList.Add(new MySqlParameter("@recapid", inData.recapId));
                using (MySqlDataReader rdr = GetDataFor(query.ToString(), mysqlParamList.ToArray()))
                {
                    if (rdr.Read() && !rdr.IsDBNull(0))
                    {
                        newOrder = Convert.ToInt32(rdr[0]) + 1;
                    }
                    rdr.Close();
                }
            }

            query.Clear();
            ulong newId = 0;
            using (UtilityEngine utility = GetUtilityEngine())
            {
                // The clip id comes from the sequence table rather than from the database insert,
                // so it is known before the row is written; 0 is treated as failure.
                newId = utility.GetSequence((ulong)SequenceId.Clip);
            }
            if (newId == 0)
            {
                log.WarnFormat("ClipEngine::Create failed to get clip id");
                return 0;
            }

            // The title is split on commas: the first part is the team and the second the tag, any
            // further parts are ignored. For " Home,Goal ", the trimmed title gives team "Home"
            // and tag "Goal"; a title with no comma gives an empty tag.
            string[] arSplitClipTags = inData.clipTitle.Trim().Split(",");
            string team = arSplitClipTags[0];
            string tag = arSplitClipTags.Length == 1 ? "" : arSplitClipTags[1];

            log.DebugFormat("ClipEngine::Create clipid {0}, recapid {1}, customerid {2}, TimeStamp {3}, uploadTime {4}", newId, inData.recapId, inData.customerId, inData.TimeStamp, inData.uploadTime);

            query.Append("INSERT INTO clips(clipId, recapId, customerId, clipCategory, clipType, uploadTime, creationTime,");
            query.Append("clipReferrer, status, clipTitle, clipDescription,");
            query.Append("team1, team2, eventName, score, minutesOfTheMatch, duration, resolution,");
            query.Append("frameRate, bitRate, device, geoLocation, isRecapMain, zorder, clipTeam, clipTag)");
            query.Append("VALUES (");
            query.Append("@clipId, @recapId, @customerId, @clipCategory, @clipType, @uploadTime, @creationTime, @clipReferrer,");
            query.Append("@status, @clipTitle, @clipDescription, @team1, @team2, @eventName,");
            query.Append("@score, @minutesOfTheMatch, @duration, @resolution, @frameRate, @bitRate, @device,");
            query.Append("@geoLocation, @isRecapMain, @zorder, @clipTeam, @clipTag);");
            mysqlParamList.Clear();
            mysqlParamList.Add(new MySqlParameter("@clipId", newId));
            mysqlParamList.Add(new MySqlParameter("@recapId", inData.recapId));
            mysqlParamList.Add(new MySqlParameter("@customerId", inData.customerId));
            mysqlParamList.Add(new MySqlParameter("@clipCategory", inData.clipCategory));
            mysqlParamList.Add(new MySqlParameter("@clipType", inData.clipType));
            // DateTime.MinValue is treated as unset and replaced with the server's local time.
            if (inData.uploadTime == DateTime.MinValue)
            {
                inData.uploadTime = DateTime.Now;
            }
            mysqlParamList.Add(new MySqlParameter("@uploadTime", inData.uploadTime));
            // A Unix timestamp in seconds, when given, takes precedence over creationTime; it is
            // converted to server local time. The MinValue fallback below then only applies when
            // neither was set.
            if (inData.TimeStamp != null)
            {
                inData.creationTime = DateTimeOffset.FromUnixTimeSeconds((long)inData.TimeStamp).LocalDateTime;
            }
            if (inData.creationTime == DateTime.MinValue)
            {
                inData.creationTime = DateTime.Now;
            }
            mysqlParamList.Add(new MySqlParameter("@creationTime", inData.creationTime));
            mysqlParamList.Add(new MySqlParameter("@clipReferrer", inData.clipReferrer));
            mysqlParamList.Add(new MySqlParameter("@status", inData.status));
            // Title and description are stored URL-encoded after trimming, so readers must decode
            // them; team and tag are encoded the same way.
            mysqlParamList.Add(new MySqlParameter("@clipTitle", HttpUtility.UrlEncode(inData.clipTitle.Trim())));
            mysqlParamList.Add(new MySqlParameter("@clipDescription", HttpUtility.UrlEncode(inData.clipDescription.Trim())));
            mysqlParamList.Add(new MySqlParameter("@team1", inData.Team1));
            mysqlParamList.Add(new MySqlParameter("@team2", inData.Team2));
            mysqlParamList.Add(new MySqlParameter("@eventName", inData.EventName));
            mysqlParamList.Add(new MySqlParameter("@score", inData.Score));
            mysqlParamList.Add(new MySqlParameter("@minutesOfTheMatch", inData.MinutesOfTheMatch));
            mysqlParamList.Add(new MySqlParameter("@duration", inData.Duration));
            mysqlParamList.Add(new MySqlParameter("@resolution", inData.Resolution));
            mysqlParamList.Add(new MySqlParameter("@frameRate", inData.FrameRate));
            mysqlParamList.Add(new MySqlParameter("@bitRate", inData.BitRate));
            mysqlParamList.Add(new MySqlParameter("@device", inData.Device));
            mysqlParamList.Add(new MySqlParameter("@geoLocation", inData.GeoLocation));
            mysqlParamList.Add(new MySqlParameter("@isRecapMain", inData.isRecapMain));
            mysqlParamList.Add(new MySqlParameter("@zorder", newOrder));
            mysqlParamList.Add(new MySqlParameter("@clipTeam", HttpUtility.UrlEncode(team)));
            mysqlParamList.Add(new MySqlParameter("@clipTag", HttpUtility.UrlEncode(tag)));
            if (ExecuteCommand(query.ToString(), mysqlParamList.ToArray()) != ResultCode.Success)
            {
                log.WarnFormat("ClipEngine::Create failed to insert clip {0}", newId);
                return 0;
            }

            // When the recap has a sort preference, every clip of the recap, including the new
            // one, is renumbered 0..n-1 by creationTime (newest first when true), overriding the
            // position chosen above. The UPDATE statements are collected and run only after the
            // reader is closed, because the connection cannot run commands while a MySqlDataReader
            // on it is open.
            if (sortByMostRecent != null)
            {
                List<string> updateOrderQueries = new List<string>();
                newOrder = 0;
                query.Clear();
                // With sortByMostRecent false, no direction is appended and the order is
                // ascending.
                query.Append("SELECT clipId FROM clips WHERE recapId = @recapid ORDER BY creationTime " + (sortByMostRecent.Value ? " DESC" : ""));
                mysqlParamList.Clear();
                mysqlParamList.Add(new MySqlParameter("@recapid", inData.recapId));
                using (MySqlDataReader rdr = GetDataFor(query.ToString(), mysqlParamList.ToArray()))
                {
                    while (rdr.Read())
                    {
                        updateOrderQueries.Add("UPDATE clips SET ZORDER = " + newOrder.ToString() + " WHERE recapid = " + inData.recapId.ToString() + " AND clipId = " + rdr[0].ToString());
                        newOrder++;
                    }
                    rdr.Close();
                }
                updateOrderQueries.ForEach(f => ExecuteCommand(f));
            }

            ulong clipId = newId;
            using (UtilityEngine utility = GetUtilityEngine())
            {
                // Records the id just used back in the clip sequence through a fresh
                // UtilityEngine.
                utility.UpdateSequence((ulong)SequenceId.Clip, newId);
            }
            if (clipId < 1)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("ClipEngine::Create failed to register clip {0}", inData.clipDescription);
                return clipId;
            }

            // check for hashTag if exist, create and link clip to it
            if (inData.Tags != null && inData.Tags.Any())
            {
                // Each tag is created if missing; a returned id of 0 skips that tag without
                // failing the clip.
                using (var hashEngine = new HashtagEngine(connectionString, log, this.ConnectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment))
                {
                    foreach (var hashtag in inData.Tags)
                    {
                        ulong hashtagId = hashEngine.CreateIfNotExist(new inUpdatingHashtag { hashtagName = hashtag });
                        if (hashtagId > 0)
                        {
                            // A failed link rolls back through Commit(false) and the whole
                            // creation reports 0.
                            var result = SaveClipHashtag(new inClipHashtag { clipId = clipId, hashtagId = hashtagId });

                            if (result != ResultCode.Success)
                            {
                                log.WarnFormat("ClipEngine::Create impossibile salvare hashtagcorrelation clipId: {0}, hashtagId: {1}", clipId, hashtagId);
                                ConnectionStringManager.Commit(false);
                                return 0;
                            }
                        }
                    }
                }
            }

            // Commits before the clip count and the notifications, so a later exception still
            // returns 0 from the catch even though the clip row is already committed.
            ConnectionStringManager.Commit(true);

            // Must run before RecapEngine.GetById below, because the notification branch reads the
            // refreshed clipCount.
            SetClipCount(inData.recapId);
            if (!isMainClip)
            {
                using var recapEngine = new RecapEngine(connectionString, log, this._connectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);

                var recapOutput = recapEngine.GetById(inData.recapId);

                // Builds the clip notification text. For tag "Goal", team "Home", minutes "12",
                // Team1 "A", Score "1-0" and Team2 "B" it gives "Goal, Home (12)", then "A 1-0 B",
                // then the watch line. A null team, score or minutes field throws here and the
                // method returns 0.
                var message = $"{tag.Trim()}, {team.Trim()} ({inData.MinutesOfTheMatch.Trim()})\n{inData.Team1.Trim()} {inData.Score.Trim()} {inData.Team2.Trim()}\n▶️ Guarda la clip";


                // 1.1 NOTIFICA ADD CLIP SE IL LIVE RECAP NON E’ ANCORA STATO INIZIALIZZATO
                // 1.3 NOTIFICA ADD CLIP SE IL LIVE RECAP E’ IN CORSO


                if (recapOutput.Data.liveStartDate != null && recapOutput.Data.clipCount <= 1)
                {
                    // First clip of a live recap (clipCount at most 1 after the recount): the
                    // start message template with its {0} placeholder goes to
                    // NotifyJaldeTroStarted, which returns the device tokens it already addressed.
                    List<string> tokenDeviceNotification = recapEngine.NotifyJaldeTroStarted(new inNotifyJaldeTro {
                        isSendLive = inData.live_notification,
                        recapId = inData.recapId,
                        clipId = newId,
                        title = "Jaldetro",
                        message = "🟢 Il live recap {0} è iniziato",
                    });

                    //invio le notifiche
                    if (inData.live_notification) {
                        List<string> noticationToSubscriber = recapEngine.GetRecapHashtagNotificationList(recapOutput.Data.recapId);
                        // Hashtag followers whose token was already in the returned list are
                        // skipped, so no device gets both messages.
                        List<string> noticationToSubscriberClean = noticationToSubscriber.Where(w => !tokenDeviceNotification.Contains(w)).ToList();
                        foreach (string noticationToSubscriberCleanDeviceToken in noticationToSubscriberClean) {
                            // Hashtag followers get the clip message text, not the start template,
                            // in both live branches.
                            recapEngine.PushNotificationToFollowersForHashTag(message, noticationToSubscriberCleanDeviceToken, inData.recapId, newId);
                        }
                    }
                }
                else if (recapOutput.Data.liveStartDate != null && recapOutput.Data.clipCount > 1) {
                    // Later clips of a live recap send the clip message itself; when liveStartDate
                    // is null neither branch runs and nothing is sent.
                    List<string> tokenDeviceNotification = recapEngine.NotifyJaldeTroStarted(new inNotifyJaldeTro
                    {
                        isSendLive = inData.live_notification,
                        recapId = inData.recapId,
                        clipId = newId,
                        title = "Jaldetro",
                        message = message,
                    });

                    //invio le notifiche
                    if (inData.live_notification) {
                        List<string> noticationToSubscriber = recapEngine.GetRecapHashtagNotificationList(recapOutput.Data.recapId);
                        List<string> noticationToSubscriberClean = noticationToSubscriber.Where(w => !tokenDeviceNotification.Contains(w)).ToList();
                        foreach (string noticationToSubscriberCleanDeviceToken in noticationToSubscriberClean) {
                            recapEngine.PushNotificationToFollowersForHashTag(message, noticationToSubscriberCleanDeviceToken, inData.recapId, newId);
                        }
                    }
                }


            }

            return clipId;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::Create customerId: {0}, HR: {1}, Msg: {2}", inData.customerId, ex.HResult, ex.Message);
            return 0;
        }
    }
    /// <summary>
    /// Rewrites zorder as a gap-free sequence starting at 0, keeping the clips' order. For example,
    /// zorders 0,2,5 become 0,1,2 respectively. Returns false only on an exception.
    /// </summary>
    internal bool OrderClip(ulong recapid)
    {
        try
        {
            log.InfoFormat("ClipEngine::OrderClip invoked for recap {0}", recapid);
            // legge gli zorder attuali per i filmati del recap e li riclassifica in modo da non avere buchi
            string query = "SELECT clipId, zorder FROM clips WHERE recapId = @recapid ORDER BY zorder";
            // Loaded fully before any update, since the commands cannot run while the reader is
            // open on the same connection.
            List<ClipZorder> clipZorderList = new List<ClipZorder>();
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@recapid", recapid)))
            {
                while (rdr.Read())
                {
                    clipZorderList.Add(new ClipZorder { clipId = Convert.ToUInt64(rdr["clipId"]), zorder = Convert.ToInt32(rdr["zorder"]) });
                }
                rdr.Close();
            }
            query = "UPDATE clips SET zorder = @zorder WHERE recapId = @recapId AND clipId = @clipId";
            int current = 0;
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            // One UPDATE per clip, numbered in the order read; clips that share a zorder keep
            // whatever order the database returned them in.
            foreach (var clip in clipZorderList)
            {
                mysqlParamList.Clear();
                mysqlParamList.Add(new MySqlParameter("@zorder", current));
                mysqlParamList.Add(new MySqlParameter("@recapId", recapid));
                mysqlParamList.Add(new MySqlParameter("@clipId", clip.clipId));

                ExecuteCommand(query, mysqlParamList.ToArray());
                current++;
            }

            return true;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::OrderClip recapid: {0}, HR: {1}, Msg: {2}", recapid, ex.HResult, ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Deletes every row of the recap flagged isRecapMain. The ExecuteCommand result is not
    /// checked, so it returns true unless an exception is thrown, and the zorder of the remaining
    /// clips is not compacted.
    /// </summary>
    public bool DeletePreviousRecapMain(ulong recapId)
    {
        try
        {
            log.InfoFormat("ClipEngine::DeletePreviousRecapMain invoked for recap {0}", recapId);
            string query = "DELETE FROM clips WHERE recapId = @recapId AND isRecapMain = true";
            ExecuteCommand(query, new MySqlParameter("@recapId", recapId));
            return true;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::DeletePreviousRecapMain exception HR: {0}, Msg: {1}", ex.HResult, ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Loads the recap row and its files. The result becomes Success as soon as the query runs,
    /// even when no row matches, in which case Data stays null and is handed to LoadRecapFile as
    /// such.
    /// </summary>
    public Output<Recap> GetRecapById(ulong recapId)
    {
        Output<Recap> output = new Output<Recap>();

        try
        {
            log.InfoFormat("ClipEngine::GetById recapId: {0}", recapId);
            string query = "SELECT * FROM recaps WHERE recapId = @recapId";
            output.ResultCode = ResultCode.RegistrationFailed;
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@recapId", recapId)))
            {
                if (rdr.Read())
                {
                    output.Data = RecapHelper.ConvertFrom(rdr);
                }
                rdr.Close();
                output.ResultCode = ResultCode.Success;
            }

            RecapHelper.LoadRecapFile(fileHelper, output.Data, _configurationSettings.WebPath);
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::GetById recapId: {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }
    /// <summary>
    /// Idempotent link between a clip and a hashtag: an existing hashtagcorrelation row with
    /// itemType 1 (the type this class joins against clips) is treated as success without inserting
    /// again.
    /// </summary>
    public ResultCode SaveClipHashtag(inClipHashtag inClipHashtag)
    {
        try
        {
            log.InfoFormat("SaveClipHashtag clipId: {0}, hashtagId: {1}", inClipHashtag.clipId, inClipHashtag.hashtagId);

            //Check esistenza clip:
            string query = "SELECT count(*) FROM hashtagcorrelation WHERE hashtagId = @hashtagId AND itemId = @clipId AND itemType = 1";
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@hashtagId", inClipHashtag.hashtagId));
            mysqlParamList.Add(new MySqlParameter("@clipId", inClipHashtag.clipId));
            // COUNT(*) comes back as a long from the MySQL connector, so it is read as long? and
            // then cast.
            ulong? resultCount = (ulong?)ExecuteScalar<long?>(query, mysqlParamList.ToArray());

            if (resultCount != null && resultCount > 0)
            {
                log.InfoFormat("SaveClipHashtag clipId: {0}, hashtagId: {1} " + inClipHashtag.clipId, inClipHashtag.hashtagId + " gia presente nel Data Base");
                return ResultCode.Success;
            }

            string insertClipHashtag = @"
                   INSERT INTO hashtagcorrelation
                    (itemId,hashtagId,itemType) VALUES (@clipId,@hashtagId,1);";

            List<MySqlParameter> hashMysqlParamList = new List<MySqlParameter>();
            hashMysqlParamList.Add(new MySqlParameter("@clipId", inClipHashtag.clipId));
            hashMysqlParamList.Add(new MySqlParameter("@hashtagId", inClipHashtag.hashtagId));

            if (ExecuteCommand(insertClipHashtag, hashMysqlParamList.ToArray()) == ResultCode.Success)
            {
                return ResultCode.Success;
            }

            // An insert that does not succeed is reported as BadParameters.
            return ResultCode.BadParameters;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("SaveClipHashtag clipId: {0}, hashtagId: {1}, Errore: {2}", inClipHashtag.clipId, inClipHashtag.hashtagId, ex.ToString());
            return ResultCode.GenericException;
        }
    }
    /// <summary>
    /// Saves the clip's uploaded payloads in a fixed order (video, preview image, team 1 logo, team
    /// 2 logo, event logo) through fileHelper, and stores each returned path in its column. It
    /// stops at the first column update that does not succeed and returns its code; an empty path
    /// from fileHelper skips the update without counting as an error.
    /// </summary>
    public ResultCode SaveClipFiles(inCreationalClip inCreationalClip)
    {
        ResultCode resultCode = ResultCode.Success;
        string fileName = string.Empty;
        try
        {
            log.InfoFormat("SaveClipFiles clip: {0}", inCreationalClip.clipId);
            ulong clipId = inCreationalClip.clipId;

            //file
            log.InfoFormat("ClipEngine::SaveClipFiles buffer size {0}", inCreationalClip.clipFile?.Length);
            if (!string.IsNullOrWhiteSpace(inCreationalClip.clipFile))
            {
                // Files are named after the clip id (and logo1_, logo2_, logoEvent_ plus the id
                // for logos); Delete removes files by these same base names.
                fileName = clipId.ToString();
                log.InfoFormat("ClipEngine::SaveClipFiles save file {0}", fileName);
                string result = fileHelper.SaveVideo(inCreationalClip.clipFile, "RecapClipFile", fileName);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    log.Info(string.Format("Trying to update clipID: {0} con il path  {1}", clipId, result));

                    // UpdateClip ends with its own Commit, as do the path updates that follow.
                    resultCode = UpdateClip(clipId, result);
                }
            }

            fileName = string.Empty;
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            if (!string.IsNullOrEmpty(inCreationalClip.clipPreviewImg))
            {
                fileName = clipId.ToString();
                string result = fileHelper.SaveImage(inCreationalClip.clipPreviewImg, "RecapClipFile", fileName);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    resultCode = UpdateClipPreviewImg(clipId, result);
                }
            }
            fileName = string.Empty;
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            //logo team 1
            if (!string.IsNullOrEmpty(inCreationalClip.LogoTeam1))
            {
                fileName = $"logo1_{clipId}";
                string result = fileHelper.SaveImage(inCreationalClip.LogoTeam1, "RecapClipLogoFile", fileName);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    resultCode = UpdateClipLogoTeam1(clipId, result);
                }
            }
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            fileName = string.Empty;
            //logo team 2
            if (!string.IsNullOrEmpty(inCreationalClip.LogoTeam2))
            {
                fileName = $"logo2_{clipId}";
                string result = fileHelper.SaveImage(inCreationalClip.LogoTeam2, "RecapClipLogoFile", fileName);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    resultCode = UpdateClipLogoTeam2(clipId, result);
                }
            }
            if (resultCode != ResultCode.Success)
            {
                return resultCode;
            }

            //logo event
            if (!string.IsNullOrEmpty(inCreationalClip.LogoEvent))
            {
                fileName = $"logoEvent_{clipId}";
                string result = fileHelper.SaveImage(inCreationalClip.LogoEvent, "RecapClipLogoFile", fileName);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    // The event logo result is returned by the final return rather than checked
                    // here.
                    resultCode = UpdateClipLogoEvent(clipId, result);
                }
            }

            fileName = string.Empty;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("SaveClipFiles clipId: {0}, HR: {1}, Msg: {2}", inCreationalClip.clipId, ex.HResult, ex.Message);
            resultCode = ResultCode.GenericException;
        }

        return resultCode;
    }
    /// <summary>
    /// Rewrites the editable columns of the clip from inData, re-deriving team and tag from the
    /// title as Create does. No commit is made here; the ExecuteCommand result is returned as is.
    /// </summary>
    public ResultCode Update(inUpdatingClip inData)
    {
        try
        {
            log.InfoFormat("ClipEngine::Update clip: {0}", inData.clipId);
            string query = @"
                    UPDATE clips SET
                        clipCategory = @clipCategory,
                        clipDescription = @clipDescription,
                        clipFile = @clipFile,
                        clipPreviewImg = @clipPreviewImg,
                        clipReferrer = @clipReferrer,
                        clipTitle = @clipTitle,
                        clipTeam = @clipTeam,
                        clipTag = @clipTag
                    WHERE clipId = @clipId
                ";

            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@clipId", inData.clipId));
            mysqlParamList.Add(new MySqlParameter("@clipCategory", inData.clipCategory));
            mysqlParamList.Add(new MySqlParameter("@clipDescription", HttpUtility.UrlEncode(inData.clipDescription.Trim())));
            mysqlParamList.Add(new MySqlParameter("@clipFile", inData.clipFile));
            mysqlParamList.Add(new MySqlParameter("@clipPreviewImg", inData.clipPreviewImg));
            mysqlParamList.Add(new MySqlParameter("@clipReferrer", inData.clipReferrer));
            mysqlParamList.Add(new MySqlParameter("@clipTitle", HttpUtility.UrlEncode(inData.clipTitle.Trim())));
            // Same comma split as in Create: "Home,Goal" gives team "Home" and tag "Goal". Here
            // the tag is URL-encoded only when present, and an empty string is stored otherwise.
            string[] arSplitClipTags = inData.clipTitle.Trim().Split(",");
            mysqlParamList.Add(new MySqlParameter("@clipTeam", HttpUtility.UrlEncode(arSplitClipTags[0])));
            mysqlParamList.Add(new MySqlParameter("@clipTag", arSplitClipTags.Length == 1 ? "" : HttpUtility.UrlEncode(arSplitClipTags[1])));

            return ExecuteCommand(query, mysqlParamList.ToArray());
        }
        catch (Exception ex)
        {
            log.ErrorFormat("RecapEngine::Update clipId: {0}, HR: {1}, Msg: {2}", inData.clipId, ex.HResult, ex.Message);
            return ResultCode.GenericException;
        }
    }
    /// <summary>
    /// Removes a clip from a recap inside its own transaction: it closes the zorder gap, deletes
    /// the row or rows, commits, recounts the recap, removes the files when the original is
    /// deleted, and lowers the clone counter. With recapid 0 the zorder and count steps are
    /// skipped.
    /// </summary>
    internal ResultCode Delete(ulong recapid, ulong id)
    {
        try
        {
            log.InfoFormat("RecapEngine::Delete invoked");
            ConnectionStringManager.BeginTransaction();

            // recuepro il recapId in cui è presente la clip per toglierla anche dalla zorder di quel recap
            string query = "SELECT recapId FROM clips WHERE clipId = @clipId AND clipIdOwner is NULL";
            // Stays 0 when there is no original row (clipIdOwner NULL) for this clip id.
            ulong ownerRecap = 0;
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@clipId", id)))
            {
                if (rdr.Read())
                {
                    ownerRecap = Convert.ToUInt64(rdr["recapId"]);
                }
                rdr.Close();
            }

            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            if (recapid != 0)
            {
                int value = -1;
                query = "SELECT zorder FROM clips WHERE recapId = @recapid AND clipId = @clipId";
                mysqlParamList.Add(new MySqlParameter("@recapid", recapid));
                mysqlParamList.Add(new MySqlParameter("@clipId", id));
                using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
                {
                    if (rdr.Read())
                    {
                        value = Convert.ToInt32(rdr["zorder"]);
                    }
                    rdr.Close();
                }

                // Clips after the removed one move up by one: removing zorder 2 from 0..4 turns 3
                // and 4 into 2 and 3. A clip not found in the recap leaves value at -1 and nothing
                // shifts.
                if (value > -1)
                {
                    mysqlParamList.Clear();
                    mysqlParamList.Add(new MySqlParameter("@recapid", recapid));
                    mysqlParamList.Add(new MySqlParameter("@zorder", value));
                    ExecuteCommand("UPDATE clips SET zorder = zorder - 1 WHERE recapId = @recapid and zorder > @zorder", mysqlParamList.ToArray());
                }
            }

            mysqlParamList.Clear();
            mysqlParamList.Add(new MySqlParameter("@clipId", id));
            // Deleting from the original's recap removes every row with this clipId, which
            // includes copies made by CopyClip2, since those keep the source clipId. From any
            // other recap only that recap's row goes.
            if (recapid == ownerRecap)
            {
                // è la clip originale, non ha quindi il campo
                // "clipIdOwner" valorizzato.
                // elimino la clip originale che sarà quindi l'ultima ad essere messa in delete
                // facendo in modo di cancellare sia da recap, sia da account
                query = "DELETE from clips where clipId = @clipId";
            }
            else
            {
                // elimino la clip posseduta da recap
                mysqlParamList.Add(new MySqlParameter("@recapid", recapid));
                query = "DELETE from clips where clipId = @clipId AND recapId = @recapid";
            }

            // A failed delete also rolls back the zorder shift made above in the same transaction.
            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("ClipEngine::Delete failed to delete clip {0}", id);
                return ResultCode.RegistrationFailed;
            }
            ConnectionStringManager.Commit(true);

            if (recapid != 0)
            {
                SetClipCount(recapid);
            }

            // Files are shared by the original and its copies, so they are removed only when the
            // original row is deleted.
            if (recapid == ownerRecap)
            {
                // elimino i file associati alla clip, solo se sto eliminando la clip
                // owner di tutte le altre! evitando quindi del codice inutile
                try
                {
                    // elimino il preview 
                    System.IO.File.Delete(System.IO.Path.Combine(_configurationSettings.RootFolder, "BannerFile", $"banner{id}.jpg"));
                    // elimino la clip
                    System.IO.File.Delete(System.IO.Path.Combine(_configurationSettings.RootFolder, "RecapClipFile", $"{id}.jpg"));
                    // File.Delete does not throw for a missing file; other I/O errors are caught
                    // below and only logged, so the database delete still stands.
                    System.IO.File.Delete(System.IO.Path.Combine(_configurationSettings.RootFolder, "RecapClipFile", $"{id}.mp4"));
                    // elimino i loghi
                    System.IO.File.Delete(System.IO.Path.Combine(_configurationSettings.RootFolder, "RecapClipLogoFile", $"logoEvent_{id}.jpg"));
                    System.IO.File.Delete(System.IO.Path.Combine(_configurationSettings.RootFolder, "RecapClipLogoFile", $"logo1_{id}.jpg"));
                    System.IO.File.Delete(System.IO.Path.Combine(_configurationSettings.RootFolder, "RecapClipLogoFile", $"logo2_{id}.jpg"));
                }
                catch (Exception exd)
                {
                    log.ErrorFormat("RecapEngine::Delete file exception: {0}-{1}", exd.HResult, exd.Message);
                }
            }

            // recupero il valore delle clone per il clip ed elimino 1
            int cloneValue = 0;
            // The clone counter goes down by one but never below 0: 3 becomes 2, and 0 stays 0.
            // With no statistics row, the UPDATE below matches nothing.
            bool doUpdate = false;
            query = "SELECT * FROM clipstatistics where clipId = @clipId";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@clipId", id)))
            {
                if (rdr.Read())
                {
                    cloneValue = Convert.ToInt32(rdr["clipClone"]);
                    if (cloneValue > 0)
                    {
                        cloneValue--;
                        doUpdate = true;
                    }
                }
                rdr.Close();
            }
            // The counter is an int placed directly into the SQL text, while the clip id goes
            // through a parameter.
            query = $"UPDATE clipstatistics SET clipClone = {cloneValue} where clipId = @clipId";

            ExecuteCommand(query, new MySqlParameter("@clipId", id));

            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("RecapEngine::Delete recap: {0} HR: {1}, Msg: {2}", id, ex.HResult, ex.Message);
            return ResultCode.GenericException;
        }
    }
    /// <summary>
    /// Lists clips filtered by any mix of recap, customer and hashtag ids, adds statistics, banner
    /// and owner to each, and lifts main clips to the front when filtering by recap. With no filter
    /// set, no WHERE clause is added.
    /// </summary>
    public Output<ClipList> GetListByFilter(ClipFilter clipFilter)
    {
        log.InfoFormat("ClipEngine::GetListByFilter invoked customer {0}, hashtag {1}, recap {2}, video {3}", clipFilter.customerId, clipFilter.hashtagsIds, clipFilter.recapId, clipFilter.GetVideoFiles);
        Output<ClipList> output = new Output<ClipList>();
        output.Data = new ClipList();
        output.Data.entities = new List<Clip>();

        try
        {
            StringBuilder query = new StringBuilder();
            // Tracks whether a WHERE clause has been opened, so the next condition is prefixed
            // with AND instead of WHERE.
            bool needsAND = false;
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();

            string selectQuery = "SELECT clips.* FROM clips";

            if (clipFilter.recapId != 0)
            {
                query.Append(" WHERE clips.recapId = @recapId");
                needsAND = true;
            }

            if (clipFilter.customerId != 0)
            {
                if (needsAND)
                {
                    query.Append(" AND ");
                }
                else
                {
                    query.Append(" WHERE ");
                }
                query.Append("customerId = @customerId");
                needsAND = true;
            }

            if (clipFilter.hashtagsIds != null && clipFilter.hashtagsIds.Count > 0)
            {
                // The join returns a clip once for each matching hashtag link, so a clip tagged
                // with two of the listed ids appears twice.
                selectQuery += " JOIN hashtagcorrelation ON hashtagcorrelation.itemId = clips.clipId and hashtagcorrelation.itemType = 1";

                if (needsAND)
                {
                    query.Append(" AND ");
                }
                else
                {
                    query.Append(" WHERE ");
                }
                // The ids are joined into the SQL text as a comma list instead of being passed as
                // parameters.
                query.Append(string.Format("hashtagcorrelation.hashtagId IN ({0})", string.Join(",", clipFilter.hashtagsIds)));
                needsAND = true;
            }

            // The SELECT (and any JOIN) is put in front only after the conditions are built,
            // because the JOIN depends on the hashtag filter. With recapId 5 and customerId 7 the
            // text becomes "SELECT clips.* FROM clips WHERE clips.recapId = @recapId AND
            // customerId = @customerId ORDER BY clips.zorder, clips.creationTime".
            query.Insert(0, selectQuery);
            query.Append(" ORDER BY clips.zorder, clips.creationTime");

            log.InfoFormat("ClipEngine::GetListByFilter with filter, query: {0}", query.ToString());

            // Parameters are added only for placeholders that were written into the query.
            if (clipFilter.customerId != 0)
                mysqlParamList.Add(new MySqlParameter("@customerId", clipFilter.customerId));
            if (clipFilter.recapId != 0)
                mysqlParamList.Add(new MySqlParameter("@recapId", clipFilter.recapId));
            using (MySqlDataReader rdr = GetDataFor(query.ToString(), mysqlParamList.ToArray()))
            {
                while (rdr.Read())
                {
                    log.InfoFormat("ClipEngine::GetListByFilter load clip: {0}, Path {1}", Convert.ToUInt64(rdr["clipId"]).ToString(), ClipHelper.WebPath);
                    Clip clip = ClipHelper.ConvertFrom(rdr, true, ClipHelper.WebPath);
                    output.Data.entities.Add(clip);
                }
                rdr.Close();
            }

            string clipbanner = "";
            string clipbannerlink = "";

            foreach (Clip clip in output.Data.entities)
            {
                // One statistics query and one banner query per clip; a statistics error sets the
                // three counters to 0 instead of failing the list.
                Output<inClipStatistics> stats = GetStatistics(clip.clipId);
                if (!stats.HasError)
                {
                    clip.clipLike = (int)stats.Data.like;
                    clip.clipClone = (int)stats.Data.clone;
                    clip.clipShow = (int)stats.Data.show;
                }
                else
                {
                    clip.clipClone = clip.clipShow = clip.clipLike = 0;
                }

                // setto il banner a null perchè se è rimasto un valore dal clip precedente, 
                // impostandolo ad string.empty se in quello attaule non fosse presente non verrebbe
                // pulitto. questo fa si che ci sia roba in più nel json ma evita errori assurdi come
                // in questo caso
                clipbanner = "";
                clipbannerlink = "";

                SetClipBannerInfo(clip.clipId, ref clipbanner, ref clipbannerlink);
                clip.clipBanner = clipbanner;
                clip.clipBannerLink = clipbannerlink;
            }


            // load owner
            foreach (Clip clip in output.Data.entities)
            {
                log.InfoFormat("ClipEngine::GetListByFilter load clip owner: {0}", clip.clipId);
                // Runs after the reader is closed, because GetClipOwner issues its own query on
                // the connection.
                clip.customerIdOwner = GetClipOwner(clip);
            }

            // sorting if search isn't by hashtag
            if (clipFilter.recapId != 0)
            {
                log.InfoFormat("ClipEngine::GetListByFilter sorting data");
                // LINQ's OrderByDescending is stable, so main clips come first while the zorder
                // and creationTime order is kept within each group.
                output.Data.entities = output.Data.entities.OrderByDescending(o => o.isRecapMain).ToList();
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::GetListByFilter : HR {0}, Msg: {1}", ex.HResult, ex.Message);
            // Clips loaded before the exception stay in the list, but the code marks the output as
            // failed.
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }
    /// <summary>
    /// Fills the ref outputs only when the first clipsbanner row has a uri longer than one
    /// character; the image path is prefixed with ClipHelper.WebPath. Returns true only in that
    /// case, and the outputs are left untouched otherwise.
    /// </summary>
    private bool SetClipBannerInfo(ulong clipId, ref string clipbanner, ref string clipbannerlink)
    {
        try
        {
            log.InfoFormat("ClipEngine::SetClipBannerInfo clipId: {0}", clipId);

            string query = "SELECT uri, filepath FROM clipsbanner WHERE clipId = @clipId";

            using (MySqlDataReader rdrIn = GetDataFor(query, new MySqlParameter("@clipId", clipId)))
            {
                if (!rdrIn.Read())
                {
                    log.InfoFormat("ClipEngine::SetClipBannerInfo clipId: {0} NOT found", clipId);
                    rdrIn.Close();
                    return false;
                }

                log.InfoFormat("ClipEngine::SetClipBannerInfo clipId: {0} update banner", clipId);

                if (rdrIn["uri"].ToString().Length > 1)
                {
                    clipbanner = ClipHelper.WebPath + rdrIn["filepath"].ToString();
                    clipbannerlink = rdrIn["uri"].ToString();
                }
                else
                {
                    rdrIn.Close();
                    return false;
                }

                rdrIn.Close();
            }

            return true;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::SetClipBannerInfo Generic exception: HR: {0}-{1}", ex.HResult, ex.Message);
        }
        return false;
    }
    /// <summary>
    /// Adds an existing original clip to another recap by copying its row with the same clipId, the
    /// destination recap and customer, and the source recapId stored in clipIdOwner. Returns the
    /// source clip id, 0 on failure, or 99999999 when the clip is already in the destination recap.
    /// </summary>
    public ulong CopyClip2(inCopyClip input)
    {
        // la logica di copia è molto più semplice e prevede l'inserimento dei dati della clip di partenza nel recuap di arrivo
        // query di insert complessa ma semplifica tutto e non vanno gestiti i nuovi id
        ulong sourceClipId = input.clipId;
        ulong newrecapid = input.recapId;
        ulong newcustomerid = input.customerId;
        try
        {
            // verifico se la clip è già presente nel recap di destinazione
            bool doReturn = false;
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            string query = "SELECT zorder FROM clips WHERE recapId = @recapid AND clipId = @clipId";
            mysqlParamList.Add(new MySqlParameter("@recapid", newrecapid));
            mysqlParamList.Add(new MySqlParameter("@clipId", sourceClipId));
            using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
            {
                if (rdr.Read())
                {
                    doReturn = true;
                }
                rdr.Close();
            }
            // The same clipId already present in the destination recap stops the copy before
            // anything is written.
            if (doReturn)
            {
                return 99999999;
            }

            bool? addClipOnTop = null;
            bool? sortByMostRecent = null;

            query = "SELECT isAddClipOnTop, isSortByMostRecent FROM recaps WHERE recapId = @recapid";
            mysqlParamList.Clear();
            mysqlParamList.Add(new MySqlParameter("@recapid", newrecapid));
            using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
            {
                if (rdr.Read())
                {
                    addClipOnTop = rdr[0] != DBNull.Value ? Convert.ToBoolean(rdr[0]) : default(bool?);
                    sortByMostRecent = rdr[1] != DBNull.Value ? Convert.ToBoolean(rdr[1]) : default(bool?);
                }
                rdr.Close();
            }

            int newOrder = 0;
            // Unlike Create, position is worked out only when the destination recap has a
            // top-placement flag; when it is null, the copy gets zorder 0 without shifting the
            // other clips.
            if (addClipOnTop != null)
            {
                if (addClipOnTop.Value)
                {
                    ExecuteCommand("UPDATE clips SET zorder = zorder + 1 WHERE recapId = " + newrecapid.ToString());
                }
                else
                {
                    query = "SELECT MAX(zorder) FROM clips WHERE recapId = @recapid";
                    mysqlParamList.Clear();
                    mysqlParamList.Add(new MySqlParameter("@recapid", newrecapid));
                    using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
                    {
                        if (rdr.Read() && !rdr.IsDBNull(0))
                        {
                            newOrder = Convert.ToInt32(rdr[0]) + 1;
                        }
                        rdr.Close();
                    }
                }
            }

            // Values map to clipId, recapId, customerId and then clipIdOwner, which takes the
            // source row's recapId. The clipIdOwner IS NULL condition restricts the source to
            // original rows.
            string queryString = "INSERT INTO clips" +
                "(clipId, recapId, customerId, clipIdOwner, clipCategory, clipType, uploadTime, creationTime," +
                " clipReferrer, status, clipTitle, clipDescription, clipFile, clipPreviewImg, team1, team2, logoTeam1, logoTeam2, eventName," +
                " logoEvent, score, minutesOfTheMatch, duration, resolution, frameRate, bitRate, device, geoLocation, zorder, clipTeam, clipTag)  " +
                "SELECT " + sourceClipId.ToString() + "," + newrecapid.ToString() + "," + newcustomerid.ToString() + ", recapId, clipCategory, clipType, uploadTime, creationTime, clipReferrer, status, clipTitle, clipDescription, clipFile, clipPreviewImg,team1,team2,logoTeam1,logoTeam2,eventName,logoEvent,score,minutesOfTheMatch,duration,resolution,frameRate,bitRate,device,geoLocation, " + newOrder.ToString() + " ,clipTeam ,clipTag FROM clips WHERE clipId = " + sourceClipId.ToString() + " AND clipIdOwner is NULL"; //AND clipIdOwner is NULL - copy ONLY full owned clip not alrady copied one

            ResultCode resultCode = ExecuteCommand(queryString); //write copied clip

            if (resultCode != ResultCode.Success)
            {
                log.WarnFormat("ClipEngine::CopyClip2 failed to add clip {0} to recap {1}, customer {2}", sourceClipId, newrecapid, newcustomerid);
                return 0;
            }

            // gestione della zorder in caso di copia
            if (sortByMostRecent != null)
            {
                List<string> updateOrderQueries = new List<string>();
                newOrder = 0;
                query = "SELECT clipId FROM clips WHERE recapId = @recapid ORDER BY creationTime " + (sortByMostRecent.Value ? " DESC" : "");
                mysqlParamList.Clear();
                mysqlParamList.Add(new MySqlParameter("@recapid", newrecapid));
                using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
                {
                    while (rdr.Read())
                    {
                        updateOrderQueries.Add("UPDATE clips SET ZORDER = " + newOrder.ToString() + " WHERE recapid = " + newrecapid.ToString() + " AND clipId = " + rdr[0].ToString());
                        newOrder++;
                    }
                    rdr.Close();
                }
                updateOrderQueries.ForEach(f => ExecuteCommand(f));
            }


            //Update "new" clips count number for selected recap  
            if (newrecapid != 0)
            {
                // Only the destination recap is recounted; no transaction or commit is made in
                // this method.
                SetClipCount(newrecapid);
            }

            return sourceClipId;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::CopyClip2 exception: {0}-{1}", ex.HResult, ex.Message);
            return 0;
        }
    }
    /// <summary>
    /// Copies a clip into another recap as a new row whose clipId is not supplied, so the database
    /// provides it. clipIdOwner gets the source's clipIdOwner, or the source clipId when the source
    /// is an original. Returns that clipIdOwner value whether or not the insert succeeded, and 0
    /// only on an exception.
    /// </summary>
    public ulong CopyClip(inCopyClip input)
    {
        // la logica di copia è molto più semplice e prevede l'inserimento dei dati della clip di partenza nel recuap di arrivo
        // query di insert complessa ma semplifica tutto e non vanno gestiti i nuovi id
        ulong sourceClipId = input.clipId;
        ulong newrecapid = input.recapId;
        ulong newcustomerid = input.customerId;
        try
        {
            // recuepro il recapId in cui è presente la clip per capire se è già stata copiata o meno
            string query = "SELECT clipIdOwner FROM clips WHERE clipId = @clip";
            ulong ownerRecap = 0;
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@clip", sourceClipId)))
            {
                // A missing source row and a source with NULL clipIdOwner both make the source
                // clip its own owner.
                if (rdr.HasRows)
                {
                    rdr.Read();
                    if (!rdr.IsDBNull(0))
                    {
                        ownerRecap = Convert.ToUInt64(rdr["clipIdOwner"]);
                    }
                    else
                    {
                        ownerRecap = sourceClipId; // la clip non è stata mai copiata
                    }
                }
                else
                {
                    ownerRecap = sourceClipId; // la clip non è stata mai copiata
                }
                rdr.Close();
            }

            // calcolo il nuovo zorder
            int order = 0;
            query = "SELECT MAX(zorder) FROM clips WHERE recapId = @recapid";
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@recapid", newrecapid));
            // MAX(zorder) is NULL for an empty recap, which leaves order at 0; otherwise the copy
            // goes last, for example 5 after a maximum of 4.
            int? value = ExecuteScalar<int?>(query, mysqlParamList.ToArray());
            if (value.HasValue)
            {
                order = value.Value + 1;
            }


            string queryString = "INSERT INTO clips" +
                "(recapId, customerId, clipIdOwner, clipCategory, clipType, uploadTime, creationTime," +
                " clipReferrer, status, clipTitle, clipDescription, clipFile, clipPreviewImg, team1, team2, logoTeam1, logoTeam2, eventName," +
                " logoEvent, score, minutesOfTheMatch, duration, resolution, frameRate, bitRate, device, geoLocation, zorder, clipTeam, clipTag)  " +
                "SELECT " + newrecapid.ToString() + "," + newcustomerid.ToString() + "," + ownerRecap.ToString() + ", clipCategory, clipType, uploadTime, creationTime, clipReferrer, status, clipTitle, clipDescription, clipFile, clipPreviewImg,team1,team2,logoTeam1,logoTeam2,eventName,logoEvent,score,minutesOfTheMatch,duration,resolution,frameRate,bitRate,device,geoLocation, " + order.ToString() + ", clipTeam, clipTag FROM clips WHERE clipId = " + sourceClipId.ToString();
            //Copy clip data

            ResultCode resultCode = ExecuteCommand(queryString); //write copied clip

            if (resultCode != ResultCode.Success)
            {
                return ownerRecap;
            }

            // recupero il valore della clip creata per impostarlo in LastCloneId di statistics della clip originale
            query = "SELECT clipId FROM clips WHERE recapId=@recapId AND customerId=@customerId AND clipIdOwner=@clipIdOwner";
            ulong newClipId = 0;
            mysqlParamList.Clear();
            mysqlParamList.Add(new MySqlParameter("@recapId", newrecapid));
            mysqlParamList.Add(new MySqlParameter("@customerId", newcustomerid));
            mysqlParamList.Add(new MySqlParameter("@clipIdOwner", ownerRecap));
            using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
            {
                if (rdr.Read())
                {
                    newClipId = Convert.ToUInt64(rdr["clipId"]);
                }
                rdr.Close();
            }

            // gestione del banner se presente nella clip di origine dobbiamo recuperarlo e aggiungerlo nella cl0ip appena creata per mantenerne il valore
            query = "SELECT * FROM clipsbanner WHERE clipId = " + ownerRecap.ToString();
            string uri = "";
            string path = "";
            bool haveBanner = false;
            using (MySqlDataReader rdr = GetDataFor(query, null))
            {
                if (rdr.Read())
                {
                    uri = rdr["uri"].ToString();
                    path = rdr["filepath"].ToString();
                    haveBanner = true;
                }
                rdr.Close();
            }
            if (haveBanner)
            {
                query = "INSERT INTO clipsbanner (clipId, uri, filepath) VALUES (@clipId, @uri, @filepath)";
                mysqlParamList.Clear();
                mysqlParamList.Add(new MySqlParameter("@clipId", newClipId));
                mysqlParamList.Add(new MySqlParameter("@uri", uri));
                mysqlParamList.Add(new MySqlParameter("@filepath", path));
                ExecuteCommand(query, mysqlParamList.ToArray());
            }

            // recalcolo l'order non della clip copiata ma del recap sorgente  per "ammortizzare la colonna aggiunta
            OrderClip(input.recapId);

            // return ID clip
            return ownerRecap;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::CopyClip exception: {0}-{1}", ex.HResult, ex.Message);
        }

        return 0;
    }
    /// <summary>
    /// With overwrite 1, it merges the audio into the clip's existing mp4, copies the result over
    /// that file and queues the clip in clipsqueue. Otherwise it creates a new clip from the
    /// sequence by copying the original row into the recap under the recap owner's customer id,
    /// merges the audio into a new file named after the new id, and points the row at it.
    /// </summary>
    public ResultCode CreateMergedClip(inMergeClip imc, string webPath)
    {
        try
        {
            log.InfoFormat("ClipEngine::CreateMergedClip clip {0}, recap {1}", imc.clipId, imc.recapId);

            ulong recapCustomerId = 0;
            string audioFile = "";

            if (imc.overwrite == 1)
            {
                log.InfoFormat("ClipEngine::CreateMergedClip overwrite clip {0}, recap {1}", imc.clipId, imc.recapId);
                string videoFile = $@"RecapClipFile/{imc.clipId}.mp4";
                // The helper's returned path is relative to webPath, which is why it is combined
                // with webPath before the copy.
                string tempvideoFile = FfmpegHelper.MergeVideoAudioFiles(webPath, videoFile, imc.audioFile, imc.recapId + "_audiofile", imc.clipId + "_cl", log);
                // il file è stato sovrascritto e copiato fisicamente
                tempvideoFile = Path.Combine(webPath, tempvideoFile);
                videoFile = Path.Combine(webPath, videoFile);
                log.InfoFormat("ClipEngine::CreateMergedClip overwrite source {0}, dest {1}", tempvideoFile, videoFile);
                // The third argument lets the merged output replace the existing clip file.
                File.Copy(tempvideoFile, videoFile, true);

                string createqueuequery = "INSERT INTO clipsqueue (requestid, clipid) VALUES (@requestid, @clipid)";
                var createqueueParam = new List<MySqlParameter>();
                // Format "N" gives 32 hex digits with no hyphens as the queue request id.
                createqueueParam.Add(new MySqlParameter("@requestid", Guid.NewGuid().ToString("N")));
                createqueueParam.Add(new MySqlParameter("@clipid", imc.clipId));
                ExecuteCommand(createqueuequery, createqueueParam.ToArray());
                return ResultCode.Success;
            }


            // recupero la customerId del recap su cui vogliamo mettere la clip
            string query = "SELECT customerId FROM recaps WHERE recapId = @recapId";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@recapId", imc.recapId)))
            {
                if (rdr.Read())
                {
                    recapCustomerId = Convert.ToUInt64(rdr["customerId"]);
                }
                rdr.Close();
            }

            // calcolo lo zorder per piazzare la clip mergiata
            StringBuilder stringBuilder = new StringBuilder();
            int current = 0;
            // The new clip goes at COUNT+1, so a recap with clips at 0, 1 and 2 puts it at 4, and
            // an empty recap at 1.
            query = "SELECT COUNT(clipId) from clips where recapId = @recapid";
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@recapid", imc.recapId));
            using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
            {
                if (rdr.Read() && !rdr.IsDBNull(0))
                {
                    current = Convert.ToInt32(rdr[0]) + 1;
                }
                rdr.Close();
            }

            ulong newId = 0;
            using (UtilityEngine utility = GetUtilityEngine())
            {
                newId = utility.GetSequence((ulong)SequenceId.Clip);
            }
            log.InfoFormat("ClipEngine::CreateMergedClip adding clip {0} to recap {1}, zorder {2}", newId, imc.recapId, current);


            // faccio la copia della clip non preselzionata e ovveriio giò esistente
            stringBuilder.Append("INSERT INTO clips(clipId, recapId, customerId, clipCategory, clipType, clipReferrer, status, ");
            // uploadTime and creationTime are not in the column list, so the new row takes the
            // column defaults rather than the source times.
            stringBuilder.Append("clipTitle, clipDescription, clipFile, clipPreviewImg, team1, team2, logoTeam1, logoTeam2, eventName, logoEvent, score, minutesOfTheMatch, ");
            stringBuilder.Append("duration, resolution, frameRate, bitRate, device, geoLocation, zorder, clipTeam, clipTag) ");
            stringBuilder.Append("SELECT " + newId.ToString() + "," + imc.recapId.ToString() + "," + recapCustomerId.ToString() + ", clipCategory, clipType, ");
            stringBuilder.Append(" clipReferrer, status, clipTitle, clipDescription, clipFile, clipPreviewImg,team1,team2,logoTeam1,logoTeam2,eventName,logoEvent,");
            stringBuilder.Append(" score,minutesOfTheMatch,duration,resolution,frameRate,bitRate,device,geoLocation,");
            // Only an original row (clipIdOwner NULL) can be the source of the merge copy.
            stringBuilder.Append(current.ToString() + ", clipTeam, clipTag FROM clips WHERE clipId = " + imc.clipId.ToString() + " and clipIdOwner is NULL");

            log.InfoFormat("ClipEngine:CreateMergedClip query {0}", stringBuilder.ToString());

            if (ExecuteCommand(stringBuilder.ToString()) != ResultCode.Success)
            {
                log.Warn("ClipEngine::CreateMergedClip failed to create clip");
                return ResultCode.OperationFailed;
            }

            using (UtilityEngine utility = GetUtilityEngine())
            {
                utility.UpdateSequence((ulong)SequenceId.Clip, newId);
            }

            audioFile = imc.recapId + "_audiofile";
            string outFilename = newId.ToString();
            string clipPath = $@"RecapClipFile/{imc.clipId}.mp4";
            string outPathVideo = FfmpegHelper.MergeVideoAudioFiles(webPath, clipPath, imc.audioFile, audioFile, outFilename, log);
            string clipFile = $@"RecapClipFile/" + outFilename + ".mp4";

            // Points the new row at the merged file and sets clipIdOwner to NULL, which marks it
            // as an original in later owner, delete and copy logic.
            query = "UPDATE clips SET clipFile = @clipFile, clipIdOwner = NULL WHERE clipId = @clipId AND recapId = @recapId";
            mysqlParamList.Clear();
            mysqlParamList.Add(new MySqlParameter("@clipId", newId));
            mysqlParamList.Add(new MySqlParameter("@clipFile", clipFile));
            mysqlParamList.Add(new MySqlParameter("@recapId", imc.recapId));
            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                log.WarnFormat("ClipEngine::CreateMergedClip failed to update clip id {0}, recap id {1}", newId, imc.recapId);
                return ResultCode.OperationFailed;
            }

            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::CreateMergedClip generic exeption HR: {0}, Message {1}", ex.HResult, ex.Message);
            return ResultCode.GenericException;
        }
    }
    public ResultCode UpRecapCount(ulong clipId)
    {
        return AlterRecapCount(clipId, true);
    }
    public ResultCode DownRecapCount(ulong clipId)
    {
        return AlterRecapCount(clipId, false);
    }
    /// <summary>
    /// Adds or subtracts 1 from countOnRecaps in its own transaction. A decrement only touches
    /// rows whose counter is already above 0.
    /// </summary>
    private ResultCode AlterRecapCount(ulong clipId, bool increment)
    {
        // {0} becomes "+" or "-": the increment yields "countOnRecaps + 1", and the decrement adds
        // a guard so a counter at 0 matches no row instead of going negative.
        string query = "UPDATE clips SET countOnRecaps = countOnRecaps {0} 1 WHERE clipId = @clipId" + (increment ? "" : " AND countOnRecaps > 0");
        query = query.Replace("{0}", increment ? "+" : "-");
        var mysqlParamList = new List<MySqlParameter>();
        mysqlParamList.Add(new MySqlParameter("@clipId", clipId));

        ConnectionStringManager.BeginTransaction();
        if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
        {
            ConnectionStringManager.Commit(false);
            log.WarnFormat("ClipEngine::AlterRecapCount failed to {0} clipId {1}", increment ? "increment" : "decrement", clipId);
            return ResultCode.RegistrationFailed;
        }
        ConnectionStringManager.Commit(true);
        return ResultCode.Success;
    }
    /// <summary>
    /// Sets zorders in the recapclips table (keyed by clipsId), not in the clips table used by the
    /// rest of this class. All updates share one transaction and the first failure rolls back the
    /// whole batch; there is no catch, so exceptions reach the caller.
    /// </summary>
    internal ResultCode SetClipOrder(ulong recapId, Dictionary<ulong, int> clipOrder)
    {
        string query = "UPDATE recapclips SET zorder = @zorder WHERE clipsId = @clipsId and recapId = @recapId;";
        ConnectionStringManager.BeginTransaction();
        foreach (var clip in clipOrder)
        {
            var mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@recapId", recapId));
            mysqlParamList.Add(new MySqlParameter("@clipsId", clip.Key));
            mysqlParamList.Add(new MySqlParameter("@zorder", clip.Value));

            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("ClipEngine::SetClipOrder failed for recap {0} clipsId {1} setting order {2}", recapId, clip.Key, clip.Value);
                return ResultCode.RegistrationFailed;
            }
        }

        ConnectionStringManager.Commit(true);
        return ResultCode.Success;
    }
    internal Output<uint> CustomerCount(ulong customerId)
    {
        Output<uint> output = new Output<uint>();

        try
        {
            // Counts every clips row of the customer, copies included.
            string query = "SELECT count(*) rowsCount FROM clips where customerId = @customerId";
            log.InfoFormat("ClipEngine::CustomerCount, query: {0}", query);

            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
            {
                if (rdr.Read())
                {
                    //https://stackoverflow.com/questions/2210210/why-does-a-mysql-count-query-return-a-long-for-the-result-in-mysql-connector-net
                    // non va convertito in int!! o formattato da qui, fanno static_cast<UInt>(sqlDataReader...)
                    output.Data = Convert.ToUInt32(rdr["rowsCount"].ToString());
                }
                rdr.Close();
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::CustomerCount : HR {0}, Msg: {1}", ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }
    /// <summary>
    /// Wraps GetById's clip in a ClipInfo and passes its result code through.
    /// </summary>
    public Output<ClipInfo> GetClipData(ulong clipId, ulong recapid)
    {
        Output<ClipInfo> output = new Output<ClipInfo>();
        output.Data = new ClipInfo();

        try
        {
            Output<Clip> clipOutput = GetById(clipId, recapid);
            output.ResultCode = clipOutput.ResultCode;
            if (output.HasError)
            {
                return output;
            }

            output.Data.Model = clipOutput.Data;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::GetClipData: HR: {0}, Msg: {1}", ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }
        return output;
    }
    /// <summary>
    /// Needs both ids, because rows copied by CopyClip2 share a clipId across recaps. The left join
    /// keeps clips that have no statistics row; no matching clip gives RegistrationFailed.
    /// </summary>
    public Output<Clip> GetById(ulong clipId, ulong recapid)
    {
        Output<Clip> output = new Output<Clip>();
        try
        {
            log.InfoFormat("ClipEngine::GetById clipId: {0}", clipId);

            // li recupera anche dalla tabella clipstatistics
            string query = "SELECT clips.*, clipstatistics.clipLike, clipstatistics.clipClone, clipstatistics.clipShow FROM clips LEFT OUTER JOIN clipstatistics ON clips.clipId = clipstatistics.clipId WHERE clips.clipId = @clipId AND clips.recapId = @recapId";
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@clipId", clipId));
            mysqlParamList.Add(new MySqlParameter("@recapId", recapid));
            using (MySqlDataReader rdr = GetDataFor(query, mysqlParamList.ToArray()))
            {
                if (rdr.Read())
                {
                    output.Data = ClipHelper.ConvertFromWithStatistics(rdr, true, ClipHelper.WebPath);
                }
                else
                {
                    output.ResultCode = ResultCode.RegistrationFailed;
                }
                rdr.Close();
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("RecapEngine::GetById recapId: {0}, HR: {1}, Msg: {2}", clipId, ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }
    /// <summary>
    /// Returns the author of the original row for this clip id, or the clip's own customerId when
    /// no original row exists, and null on an exception. Copies made by CopyClip2 share the clip
    /// id, so they resolve to the original author.
    /// </summary>
    public ulong? GetClipOwner(Clip theClip)
    {
        try
        {

            ulong? returnVal = null;
            log.InfoFormat("ClipEngine::GetClipOwner clipId: {0}", theClip.clipId);
            string query = "SELECT customerId FROM clips WHERE clipId = @clipId AND clipIdOwner is NULL";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@clipId", theClip.clipId)))
            {
                if (rdr.Read())
                {
                    returnVal = Convert.ToUInt64(rdr["customerId"]);
                }
                else // se non c'è un clipIdOwner torno l'autore della clip
                {
                    returnVal = theClip.customerId;
                }
                rdr.Close();
                return returnVal;
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("RecapEngine::GetClipOwner clipId: {0}, HR: {1}, Msg: {2}", theClip.clipId, ex.HResult, ex.Message);
            return null;
        }
    }
    /// <summary>
    /// Clips the customer has liked, limited to original rows and ordered oldest first; paths are
    /// prefixed with the configured WebPath rather than ClipHelper.WebPath.
    /// </summary>
    public Output<ClipList> GetClipFavorite(ulong customerId)
    {
        Output<ClipList> output = new Output<ClipList>();
        output.Data = new ClipList();
        output.Data.entities = new List<Clip>();

        try
        {
            log.InfoFormat("GetClipFavorite customerId: {0}", customerId);
            string query = "SELECT cl.* FROM clips cl join customerlikes cs on cl.clipId = cs.clipId where cs.customerId = @customerId AND cl.clipIdOwner IS NULL ORDER BY cl.creationTime";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
            {
                while (rdr.Read())
                {
                    output.Data.entities.Add(ClipHelper.ConvertFrom(rdr, true, _configurationSettings.WebPath));
                }
                rdr.Close();
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("GetClipFavorite recapId: {0}, HR: {1}, Msg: {2}", customerId, ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }
    /// <summary>
    /// Clips whose author the customer follows, copies included, oldest first.
    /// </summary>
    public Output<ClipList> GetClipFollowed(ulong customerId)
    {
        Output<ClipList> output = new Output<ClipList>();
        output.Data = new ClipList();
        output.Data.entities = new List<Clip>();

        try
        {
            log.InfoFormat("ClipEngine::GetClipFollowed customerId: {0}", customerId);
            string query = "SELECT cl.* FROM clips cl inner join customersubscriptions cs on cl.customerId = cs.followedCustomerId where cs.customerId = @customerId"
                           + "  ORDER BY cl.creationTime";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
            {
                while (rdr.Read())
                {
                    output.Data.entities.Add(ClipHelper.ConvertFrom(rdr, true, _configurationSettings.WebPath));
                }
                rdr.Close();
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("RecapEngine::GetClipFollowed recapId: {0}, HR: {1}, Msg: {2}", customerId, ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }
    #region Private Methods
    public ResultCode UpdateClip(ulong clipId, string clipFile)
    {
        try
        {
            log.InfoFormat("ClipEngine::UpdateClip recapId: {0} - clipFile: {1}", clipId, clipFile);
            string query = @"UPDATE clips SET clipFile = @clipFile WHERE clipId = @recapId;";

            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@recapId", clipId));
            mysqlParamList.Add(new MySqlParameter("@clipFile", clipFile));

            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("RecapEngine::UpdateClip failed to Update clip {0}", clipId);
                return ResultCode.RegistrationFailed;
            }

            ConnectionStringManager.Commit(true);
            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::UpdateClip recap: {0} HR: {1}, Msg: {2}", clipId, ex.HResult, ex.Message);
            return ResultCode.GenericException;
        }
    }

    /// <summary>
    /// Thin wrappers that pick the column name for UpdateClipPathFile.
    /// </summary>
    internal ResultCode UpdateClipPreviewImg(ulong clipId, string clipPreviewImg)
    {
        return UpdateClipPathFile(clipId, "clipPreviewImg", clipPreviewImg);
    }

    internal ResultCode UpdateClipLogoTeam1(ulong clipId, string logoTeam1)
    {
        return UpdateClipPathFile(clipId, "logoTeam1", logoTeam1);
    }

    internal ResultCode UpdateClipLogoTeam2(ulong clipId, string logoTeam2)
    {
        return UpdateClipPathFile(clipId, "logoTeam2", logoTeam2);
    }

    internal ResultCode UpdateClipLogoEvent(ulong clipId, string logoEvent)
    {
        return UpdateClipPathFile(clipId, "logoEvent", logoEvent);
    }

    /// <summary>
    /// The value is stored in the duration column.
    /// </summary>
    internal ResultCode UpdateClipDuration(ulong clipId, double duration)
    {
        return UpdateDoubleField(clipId, "duration", duration);
    }

    /// <summary>
    /// The column name is placed into the SQL text while the value goes through a parameter, so
    /// callers pass fixed column names such as the one in UpdateClipDuration.
    /// </summary>
    internal ResultCode UpdateDoubleField(ulong clipId, string columnToUpdate, double newvalue)
    {
        try
        {
            log.InfoFormat("Start UpdateClipPathFile");
            string query = @"UPDATE clips SET " + columnToUpdate + " = @columnParam WHERE clipId = @clipId;";

            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@clipId", clipId));
            mysqlParamList.Add(new MySqlParameter("@columnParam", newvalue));

            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("ClipEngine::UpdateDoubleField failed to Update clipId = {0} con columnToUpdate = {1} con valuePath ={2}", clipId, columnToUpdate, newvalue);
                return ResultCode.RegistrationFailed;
            }

            ConnectionStringManager.Commit(true);
            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::UpdateDoubleField Errore non gestito: failed to Update clipId = {0} con columnToUpdate = {1} con valuePath ={2}. Testo errore = {3}", clipId, columnToUpdate, newvalue, ex.ToString());
            return ResultCode.GenericException;
        }
    }

    /// <summary>
    /// Same pattern as UpdateDoubleField for string paths; it commits on success and rolls back on
    /// failure.
    /// </summary>
    internal ResultCode UpdateClipPathFile(ulong clipId, string columnToUpdate, string valuePath)
    {
        try
        {
            string query = @"UPDATE clips SET " + columnToUpdate + " = @columnParam WHERE clipId = @clipId;";

            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@clipId", clipId));
            mysqlParamList.Add(new MySqlParameter("@columnParam", valuePath));

            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("ClipEngine::UpdateClipPathFile failed to Update clipId = {0} con columnToUpdate = {1} con valuePath ={2}", clipId, columnToUpdate, valuePath);
                return ResultCode.RegistrationFailed;
            }

            ConnectionStringManager.Commit(true);
            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::UpdateClipPathFile failed failed to Update clipId = {0} con columnToUpdate = {1} con valuePath ={2}. Testo errore = {3}", clipId, columnToUpdate, valuePath, ex.ToString());
            return ResultCode.GenericException;
        }
    }

    /// <summary>
    /// Inserts a merged clip row into the schema-qualified recap.clips table with an IdClipOriginal
    /// link and a clipId supplied by the database. Times default to now when unset, and team and
    /// tag come from the title split as in Create. Exceptions return OperationFailed rather than
    /// GenericException.
    /// </summary>
    public ResultCode CreateClipMerged(inCreationalClip inData)
    {
        try
        {
            log.InfoFormat("ClipEngine:CreateClipMerged::Create invoked");
            string query = @"
                    INSERT INTO recap.clips (recapId, customerId,clipTitle,clipDescription,uploadTime,creationTime, clipFile, clipPreviewImg,IdClipOriginal,clipTeam,clipTag)
                    VALUES
                    (
                       @recapId,@customerId,@clipTitle,@clipDescription,@uploadTime,@creationTime,@clipFile,@clipPreviewImg,@IdClipOriginal,@clipTeam,@clipTag
                    );";
            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@recapId", inData.recapId));
            mysqlParamList.Add(new MySqlParameter("@customerId", inData.customerId));
            mysqlParamList.Add(new MySqlParameter("@clipTitle", HttpUtility.UrlEncode(inData.clipTitle.Trim())));
            mysqlParamList.Add(new MySqlParameter("@clipDescription", HttpUtility.UrlEncode(inData.clipDescription.Trim())));
            mysqlParamList.Add(new MySqlParameter("@IdClipOriginal", inData.IdClipOriginal));
            mysqlParamList.Add(new MySqlParameter("@clipFile", inData.clipFile));
            mysqlParamList.Add(new MySqlParameter("@clipPreviewImg", inData.clipPreviewImg));
            if (inData.uploadTime == DateTime.MinValue)
            {
                inData.uploadTime = DateTime.Now;
            }
            mysqlParamList.Add(new MySqlParameter("@uploadTime", inData.uploadTime));
            if (inData.creationTime == DateTime.MinValue)
            {
                inData.creationTime = DateTime.Now;
            }
            mysqlParamList.Add(new MySqlParameter("@creationTime", inData.creationTime));            
            string[] arSplitClipTags = inData.clipTitle.Trim().Split(",");
            mysqlParamList.Add(new MySqlParameter("@clipTeam", HttpUtility.UrlEncode(arSplitClipTags[0])));
            mysqlParamList.Add(new MySqlParameter("@clipTag", arSplitClipTags.Length == 1 ? "" : HttpUtility.UrlEncode(arSplitClipTags[1])));


          
            if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
            {
                ConnectionStringManager.Commit(false);
                log.WarnFormat("ClipENgine::CreateClipMerged failed to Merge clip {0}", inData.clipId);
                return ResultCode.RegistrationFailed;
            }

            ConnectionStringManager.Commit(true);

            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::CreateClipMerged customerId: {0}, clip: {3} HR: {1}, Msg: {2}", inData.customerId, ex.HResult, ex.Message, inData.clipFile);
            return ResultCode.OperationFailed;
        }
    }
    /// <summary>
    /// Not filtered by recap: when copies share the clip id, the row with the earliest creationTime
    /// is returned. No row gives RegistrationFailed.
    /// </summary>
    public Output<Clip> GetClipById(ulong clipId, bool addWebPathToresource = true)
    {
        Output<Clip> output = new Output<Clip>();
        try
        {
            string query = "SELECT * FROM clips WHERE clipId = @clipId  ORDER BY clips.creationTime Limit 1;";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@clipId", clipId)))
            {
                if (rdr.Read())
                {
                    output.Data = ClipHelper.ConvertFrom(rdr, addWebPathToresource, _configurationSettings.WebPath);
                }
                else
                {
                    output.ResultCode = ResultCode.RegistrationFailed;
                }
                rdr.Close();
            }
        }
        catch (Exception ex)
        {
            log.ErrorFormat("RecapEngine::GetClipById recapId: {0}, HR: {1}, Msg: {2}", clipId, ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
        }

        return output;
    }

    public long GetLastClipId()
    {
        try
        {
            // Takes the highest clipId in the table; an exception returns 0.
            string query = $@" SELECT clipId FROM recap.clips Order By clipId desc Limit 1;";
            return ExecuteScalar<long>(query);
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::GetLastClipId failed HR: {1}, Msg: {2}", ex.HResult, ex.Message);
        }

        return 0;
    }
    #endregion
    /// <summary>
    /// Applies the caller's zorder values one by one on the current transaction; the first failed
    /// update rolls back and returns SortFailed, and an exception returns GenericException after
    /// logging.
    /// </summary>
    public ResultCode SortClips(ulong recapId, List<ClipSort> clipList)
    {
        try
        {
            string query = $@"UPDATE clips SET zorder = @zOrder WHERE clipId = @clipId AND recapId = @recapId";
            var mysqlParamList = new List<MySqlParameter>();

            foreach (var item in clipList)
            {
                log.InfoFormat("ClipEngine::SortClips R {0}, C {1}, Z {2}", recapId, item.clipId, item.zOrder);
                mysqlParamList.Clear();
                mysqlParamList.Add(new MySqlParameter("@zOrder", item.zOrder));
                mysqlParamList.Add(new MySqlParameter("@clipId", item.clipId));
                mysqlParamList.Add(new MySqlParameter("@recapId", recapId));

                if (ExecuteCommand(query, mysqlParamList.ToArray()) != ResultCode.Success)
                {
                    ConnectionStringManager.Commit(false);
                    log.WarnFormat("ClipEngine::SortClips failed to sort clip {0}, order {1}", item.clipId, item.zOrder);
                    return ResultCode.SortFailed;
                }
            }
            ConnectionStringManager.Commit(true);
            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::SortClips generic exception {0}, {1}", ex.HResult, ex.Message);
        }

        return ResultCode.GenericException;
    }

    public ResultCode UpdateClipStatistics(inClipStatistics ics)
    {
        try
        {
            log.InfoFormat("ClipEngine::UpdateClipStatistics clipId: {0}", ics.clipId);
            StringBuilder query = new StringBuilder();
            bool rowexist = false;
            bool operationdone = false;
            inClipStatistics valuesBefore = new inClipStatistics();
            char sep = ',';

            query.Append("SELECT * FROM clipstatistics where clipId = @clipId");

            List<MySqlParameter> mysqlParamList = new List<MySqlParameter>();
            mysqlParamList.Add(new MySqlParameter("@clipId", ics.clipId));

            // verifico se esiste già una riga per questa clip o meno 
            using (MySqlDataReader rdr = GetDataFor(query.ToString(), mysqlParamList.ToArray()))
            {
                if (rdr.Read())
                {
                    rowexist = true;
                    valuesBefore.like = Convert.ToInt64(rdr["clipLike"]);
                    valuesBefore.clone = Convert.ToInt64(rdr["clipClone"]);
                    valuesBefore.show = Convert.ToInt64(rdr["clipShow"]);
                }
                rdr.Close();
            }


            query.Clear();
            mysqlParamList.Clear();

            if (rowexist)
            {
                query.Append("UPDATE clipstatistics SET ");
                if (ics.like != 0)
                {
                    operationdone = true;
                    query.Append("clipLike = @clipLike");
                    // The prefix increment writes the old value plus one; the new values are
                    // computed here from the read, not in SQL.
                    mysqlParamList.Add(new MySqlParameter("@clipLike", ++valuesBefore.like));
                }
                if (ics.clone != 0)
                {
                    if (operationdone)
                    {
                        query.Append(sep);
                    }
                    query.Append("clipClone = @clipClone");
                    mysqlParamList.Add(new MySqlParameter("@clipClone", ++valuesBefore.clone));
                    operationdone = true;
                }
                if (ics.show != 0)
                {
                    if (operationdone)
                    {
                        query.Append(sep);
                    }
                    // Show is the last column, so it need not set operationdone for anything after
                    // it.
                    query.Append("clipShow = @clipShow");
                    mysqlParamList.Add(new MySqlParameter("@clipShow", ++valuesBefore.show));
                }
                query.Append(" WHERE clipId = @clipId");
                mysqlParamList.Add(new MySqlParameter("@clipId", ics.clipId));
            }
            else
            {
                StringBuilder valueQuery = new StringBuilder();
                query.Append("INSERT INTO clipstatistics (clipId");
                valueQuery.Append(" VALUES (@clipId");
                mysqlParamList.Add(new MySqlParameter("@clipId", ics.clipId));
                if (ics.like != 0)
                {
                    query.Append(",clipLike");
                    // A new row starts the requested counter at 1; counters not listed take their
                    // column default.
                    valueQuery.Append(",1");
                }
                if (ics.clone != 0)
                {
                    query.Append(",clipClone");
                    valueQuery.Append(",1");
                }
                if (ics.show != 0)
                {
                    query.Append(",clipShow");
                    valueQuery.Append(",1");
                }
                query.Append(')');
                valueQuery.Append(')');
                query.Append(valueQuery);
            }

            log.InfoFormat("ClipEngine::UpdateClipStatistics query: {0}", query.ToString());

            if (ExecuteCommand(query.ToString(), mysqlParamList.ToArray()) != ResultCode.Success)
            {
                log.WarnFormat("ClipEngine::UpdateClipStatistics failed to execute query");
                return ResultCode.UpdateFailed;
            }

            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::UpdateClipStatistics Generic exception: HR: {0}-{1}", ex.HResult, ex.Message);
            return ResultCode.GenericException;
        }
    }
    /// <summary>
    /// A clip with no statistics row gets zeros and still returns Success; only an exception marks
    /// the output as failed.
    /// </summary>
    public Output<inClipStatistics> GetStatistics(ulong clipId)
    {
        Output<inClipStatistics> output = new Output<inClipStatistics>();

        try
        {
            log.InfoFormat("ClipEngine::GetStatistics clipId: {0}", clipId);

            StringBuilder query = new StringBuilder();
            query.Append("SELECT * FROM clipstatistics WHERE clipId = @clipId");
            using var rdr = GetDataFor(query.ToString(), new MySqlParameter("@clipId", clipId));

            //nb: if this try fails, the clip probably was deleted
            inClipStatistics values;
            if (rdr.Read())
            {
                log.InfoFormat("ClipEngine::GetStatistics clipId: {0} SEND statistics", clipId);
                values = new inClipStatistics
                {
                    clipId = Convert.ToUInt64(rdr["clipId"]),
                    like = Convert.ToInt64(rdr["clipLike"]),
                    clone = Convert.ToInt64(rdr["clipClone"]),
                    show = Convert.ToInt64(rdr["clipShow"])
                };
            }
            else
            {
                log.InfoFormat("ClipEngine::GetStatistics clipId: {0} NOT found", clipId);
                rdr.Close();

                values = new inClipStatistics
                {
                    clipId = clipId,
                    like = 0,
                    clone = 0,
                    show = 0
                };
            }

            output.Data = values;
            output.ResultCode = ResultCode.Success;
            rdr.Close();

            return output;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::GetStatistics Generic exception: HR: {0}-{1}", ex.HResult, ex.Message);
            output.ResultCode = ResultCode.GenericException;
            return output;
        }
    }

    /// <summary>
    /// Recomputes clipCount from the clips table with a correlated subquery, so every row in the
    /// recap, copies included, is counted.
    /// </summary>
    public ResultCode SetClipCount(ulong recapId)
    {
        try
        {
            StringBuilder query = new StringBuilder();
            query.Append("UPDATE recaps r SET r.clipCount = (SELECT count(c.clipId) FROM clips c WHERE c.recapId = r.recapId) WHERE r.recapId = @recapId");
            if (ExecuteCommand(query.ToString(), new MySqlParameter("@recapId", recapId)) != ResultCode.Success)
            {
                log.Warn("ClipEngine::SetClipCount failed to update recap");
                return ResultCode.OperationFailed;
            }

            return ResultCode.Success;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::SetClipCount generic exception: HR: {0}-{1}", ex.HResult, ex.Message);
            return ResultCode.GenericException;
        }
    }

    /// <summary>
    /// Writes a temporary list of the recap's clip files in zorder, one "file '&lt;path&gt;'" line
    /// each in the form ffmpeg concat lists use, and hands it to FfmpegHelper.CreateStory. The list
    /// is named with a new GUID in tempFolder and is not deleted here.
    /// </summary>
    public bool CreateRecapVideo(ulong recapid, string tempFolder, string webRoot)
    {
        try
        {
            string query = "SELECT clipid FROM clips WHERE recapid = @recapid ORDER BY zorder";
            string clipListFile = System.IO.Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".txt");

            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@recapid", recapid)))
            {
                // The writer is disposed before CreateStory runs, so the list is flushed to disk
                // first.
                using (var stw = new StreamWriter(clipListFile))
                {
                    while (rdr.Read())
                    {
                        string pathToFile = Path.Combine(webRoot, "RecapClipFile");
                        pathToFile = Path.Combine(pathToFile, rdr["clipid"].ToString() + ".mp4");
                        string fileConversionString = $@"file '" + pathToFile + "'";
                        stw.WriteLine(fileConversionString);
                    }
                }
            }

            // tento di creare il video per lo stream
            if (FfmpegHelper.CreateStory(recapid, webRoot, clipListFile, log) == false)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::CreateRecapVideo Generic exception: HR: {0}-{1}", ex.HResult, ex.Message);
            return false;
        }

    }

    /// <summary>
    /// For a customer, finds the rows of other customers whose (clipId, clipIdOwner) equals one of
    /// this customer's (clipId, recapId) pairs, which are the copies CopyClip2 makes of their
    /// clips. It returns each copier's device token and mail address. The inner join drops
    /// customers without a device, the left join leaves mailAddress null when none is stored, and
    /// on an exception the rows read so far are returned.
    /// </summary>
    public List<CustomerTokenMailAddress> GetTokenMailAddressOwnerCustomer(ulong customerId)
    {
        var returnData = new List<CustomerTokenMailAddress>();
        try
        {
            log.InfoFormat("ClipEngine::GetClipOwnerCustomer customerId: {0}", customerId);
            string query = @"SELECT DISTINCT customerdevice.tokenDevice, customermailaddress.mailAddress FROM clips INNER JOIN customer ON customer.customerid = clips.customerid INNER JOIN customerdevice ON customerdevice.customerid = customer.customerid LEFT JOIN customermailaddress ON customermailaddress.customerid = clips.customerid WHERE (clips.clipId, clips.clipidowner) IN (SELECT clips2.clipId, clips2.recapid FROM clips clips2 WHERE clips2.customerid = @customerId) AND clips.customerid <> @customerId";
            using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@customerId", customerId)))
            {
                while (rdr.Read())
                {
                    returnData.Add(new CustomerTokenMailAddress
                    {
                        tokenDevice = rdr.GetNullableString("tokenDevice"),
                        mailAddress = rdr.GetNullableString("mailAddress")
                    });
                }
                rdr.Close();
            }


        }
        catch (Exception ex)
        {
            log.ErrorFormat("ClipEngine::GetTokenMailAddressOwnerCustomer recapId: {0}, HR: {1}, Msg: {2}", customerId, ex.HResult, ex.Message);
        }
        return returnData;
    }
}
