/*
 * Reads and writes recaps in MySQL through the base RecapwebDBEngine helpers and answers a
 * ResultCode or an Output. Every recap read goes through ReadRecaps, which puts a caller-built
 * clause after "SELECT r.* FROM recaps r", so the list methods differ only in clause, parameters
 * and mapper. Clip and hashtag work goes to short-lived ClipEngine and HashtagEngine instances
 * built from the same connection settings. Notifications read the recap and collect device tokens
 * by appending a customer condition to DeviceTokens. They then send through IPushNotifications,
 * blocking until the send ends.
 */
using System.Data;
using System.Web;
using MySql.Data.MySqlClient;
using recapweb.Common;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using recapweb.Notifications;

namespace recapweb.Models
{
    /// <summary>
    /// Data access for recaps (table recaps). A recap is live when liveStartDate is set, as the
    /// hashtag and customer pages already split them; CloseJaldeTro sets liveEndDate. Clip work in
    /// a recap goes through ClipEngine; notifications go to the customerdevice tokens of the
    /// customers concerned.
    /// </summary>
    public class RecapEngine : RecapwebDBEngine, IRecapEngine
    {
        /// <summary>
        /// Default push title when inNotifyJaldeTro.title is null; the follower and hashtag pushes
        /// always use it.
        /// </summary>
        private const string NotificationTitle = "Jaldetro";
        /// <summary>
        /// Begins with a space because callers append it straight after "WHERE" or "AND".
        /// </summary>
        private const string Live = " r.liveStartDate IS NOT NULL";
        // Every query for device tokens starts here; the callers append the customers concerned.
        private const string DeviceTokens = "SELECT DISTINCT d.tokenDevice FROM customerdevice d WHERE d.tokenDevice IS NOT NULL AND d.tokenDevice <> ''";
        // Followers of the recap owner and subscribers of the recap.
        private const string RecapAudience = " AND (d.customerId IN (SELECT s.customerId FROM customersubscriptions s JOIN recaps r ON r.customerId = s.followedCustomerId WHERE r.recapId = @recapId)"
                                           + " OR d.customerId IN (SELECT customerId FROM recapsubscriptions WHERE recapId = @recapId))";

        private readonly ILoggerManager log;
        private readonly IFileHelper fileHelper;
        /// <summary>
        /// Kept beside the base class's ConnectionStringManager so ClipEngine and HashtagEngine can
        /// be built on the same connection settings.
        /// </summary>
        private readonly string connectionString;
        private readonly IPushNotifications pushNotifications;
        private readonly SmtpSettings _smtpSettings;
        /// <summary>
        /// Its WebPath is the prefix ReadRecaps and GetListCustomerRecapLiveById hand to the file
        /// loaders.
        /// </summary>
        private readonly ConfigurationSettings _configurationSettings;
        protected Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;

        /// <summary>
        /// Most dependencies are only stored to be passed on: to the base, to the engines built in
        /// GetClipEngine and CreateHashTagsList, or to the file and push helpers.
        /// </summary>
        public RecapEngine(string connectionString, ILoggerManager logger, IConnectionStringManager connectionStringManager
                                , IFileHelper fileHelper, IPushNotifications pushNotifications, SmtpSettings smtpSettings,
                                ConfigurationSettings configurationSettings, Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment)
            : base(connectionString, logger, connectionStringManager)
        {
            log = logger;
            this.fileHelper = fileHelper;
            this.connectionString = connectionString;
            this.pushNotifications = pushNotifications;
            _smtpSettings = smtpSettings;
            _configurationSettings = configurationSettings;
            _hostingEnvironment = hostingEnvironment;
        }

        // Created on demand: HashtagEngine builds a RecapEngine in its constructor.
        private ClipEngine GetClipEngine()
        {
            // A fresh ClipEngine on each call; every caller here wraps it in using so it is
            // disposed after the one operation.
            return new ClipEngine(connectionString, log, ConnectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }

        #region Recaps
        /// <summary>
        /// Inserts the recap and answers its new id, null on failure. Title and description are
        /// stored URL-encoded, as RecapHelper decodes them.
        /// </summary>
        public ulong? Create(inCreationalRecap input)
        {
            try
            {
                log.InfoFormat("RecapEngine::Create customer {0}, title {1}, live {2}", input.customerId, input.recapTitle, input.liveStartDate);
                // One batch inserts the row and selects LAST_INSERT_ID() on the same connection,
                // so the id read back is the row just inserted. dateCreation comes from the server
                // clock through NOW().
                string query = "INSERT INTO recaps (customerId, recapType, recapTitle, recapDescription, categoryId, dateCreation, liveStartDate, isChangeble, isAddClipOnTop, isSortByMostRecent)"
                             + " VALUES (@customerId, @recapType, @recapTitle, @recapDescription, @categoryId, NOW(), @liveStartDate, @isChangeble, @isAddClipOnTop, @isSortByMostRecent); SELECT LAST_INSERT_ID();";
                // The flags come from inCreationalRecap itself: it hides the ones of inUpdatingRecap.
                List<MySqlParameter> mysqlParamList = RecapParameters(input, input.isAddClipOnTop, input.isSortByMostRecent);
                // customerId and isChangeble are written only on create; Update leaves both as
                // stored.
                mysqlParamList.Add(new MySqlParameter("@customerId", input.customerId));
                mysqlParamList.Add(new MySqlParameter("@isChangeble", input.isChangeble));
                // Null means no id came back; the caller then gets null, the same answer as on an
                // exception.
                ulong? recapId = ExecuteInsertGetLastId(query, mysqlParamList.ToArray());
                if (!recapId.HasValue)
                {
                    log.WarnFormat("RecapEngine::Create failed to register recap {0}", input.recapTitle);
                }
                return recapId;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::Create customer {0}, HR: {1}, Msg: {2}", input.customerId, ex.HResult, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Overwrites every column RecapParameters fills. A null title or liveStartDate in the
        /// input therefore stores NULL instead of keeping the old value, and a null liveStartDate
        /// makes the recap not live.
        /// </summary>
        public ResultCode Update(inUpdatingRecap input)
        {
            log.InfoFormat("RecapEngine::Update recap {0}", input.recapId);
            List<MySqlParameter> mysqlParamList = RecapParameters(input, input.isAddClipOnTop, input.isSortByMostRecent);
            mysqlParamList.Add(new MySqlParameter("@recapId", input.recapId));
            // No try here: an exception from ExecuteCommand is not caught in this method.
            return Execute(nameof(Update), "UPDATE recaps SET recapType = @recapType, recapTitle = @recapTitle, recapDescription = @recapDescription, categoryId = @categoryId,"
                + " liveStartDate = @liveStartDate, isAddClipOnTop = @isAddClipOnTop, isSortByMostRecent = @isSortByMostRecent WHERE recapId = @recapId", mysqlParamList.ToArray());
        }

        /// <summary>
        /// Trims, then URL-encodes title and description, and a null stays null; for example " Big
        /// match " is stored as "Big+match". The two flags are separate arguments so each caller
        /// passes the ones of its own input type.
        /// </summary>
        private static List<MySqlParameter> RecapParameters(inBaseRecap input, bool? isAddClipOnTop, bool? isSortByMostRecent)
        {
            return new List<MySqlParameter>
            {
                new MySqlParameter("@recapType", input.recapType),
                new MySqlParameter("@recapTitle", HttpUtility.UrlEncode(input.recapTitle?.Trim())),
                new MySqlParameter("@recapDescription", HttpUtility.UrlEncode(input.recapDescription?.Trim())),
                new MySqlParameter("@categoryId", input.categoryId),
                new MySqlParameter("@liveStartDate", input.liveStartDate),
                new MySqlParameter("@isAddClipOnTop", isAddClipOnTop),
                new MySqlParameter("@isSortByMostRecent", isSortByMostRecent),
            };
        }

        /// <summary>
        /// Tells the followers and the subscribers of the recap that it was updated.
        /// </summary>
        public ResultCode Updated(ulong recapId)
        {
            // Without a message in the input, NotifyAudience sends its default text with {0}
            // replaced by the recap title; the tokens are discarded.
            return NotifyAudience(nameof(Updated), new inNotifyJaldeTro { recapId = recapId }, "🔄 Il recap {0} è stato aggiornato", out _);
        }

        /// <summary>
        /// Deletes the recap with its clip rows, subscriptions and hashtag/collection links, in one
        /// transaction.
        /// </summary>
        public ResultCode Delete(ulong recapId)
        {
            try
            {
                log.InfoFormat("RecapEngine::Delete recap {0}", recapId);
                // Dependent rows are deleted first and the recaps row last; itemType 2 selects the
                // recap links in hashtagcorrelation.
                string query = "DELETE FROM clips WHERE recapId = @recapId; DELETE FROM recapsubscriptions WHERE recapId = @recapId; "
                             + "DELETE FROM hashtagcorrelation WHERE itemId = @recapId AND itemType = 2; DELETE FROM collectionsrecaps WHERE recapId = @recapId; DELETE FROM recaps WHERE recapId = @recapId";
                // The five statements run as one ExecuteCommand inside the transaction. A
                // non-Success result calls Commit(false), and only Success calls Commit(true).
                ConnectionStringManager.BeginTransaction();
                if (ExecuteCommand(query, new MySqlParameter("@recapId", recapId)) != ResultCode.Success)
                {
                    ConnectionStringManager.Commit(false);
                    log.WarnFormat("RecapEngine::Delete failed to delete recap {0}", recapId);
                    return ResultCode.OperationFailed;
                }
                ConnectionStringManager.Commit(true);
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::Delete recap {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Stores coverFile as given; ReadRecaps adds the web path only when recaps are read.
        /// </summary>
        public ResultCode UpdateCover(ulong recapId, string coverFile)
        {
            log.InfoFormat("RecapEngine::UpdateCover recap {0}, cover {1}", recapId, coverFile);
            return Execute(nameof(UpdateCover), "UPDATE recaps SET recapCover = @recapCover WHERE recapId = @recapId",
                new MySqlParameter("@recapCover", coverFile), new MySqlParameter("@recapId", recapId));
        }

        /// <summary>
        /// Data is null and ResultCode RecapNotFound when the recap does not exist.
        /// </summary>
        public Output<Recap> GetById(ulong recapId)
        {
            // Output may create a Recap up front, but the read overwrites Data, so it is null
            // whenever no row matches.
            var output = new Output<Recap>();
            try
            {
                log.InfoFormat("RecapEngine::GetById recapId: {0}", recapId);
                // FirstOrDefault keeps only the first row read for this recapId.
                output.Data = ReadRecaps(RecapHelper.ConvertFrom, "WHERE r.recapId = @recapId", new MySqlParameter("@recapId", recapId)).FirstOrDefault();
                if (output.Data == null)
                {
                    output.ResultCode = ResultCode.RecapNotFound;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::GetById recapId: {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
            }
            return output;
        }

        /// <summary>
        /// Model is the stored recap (isChangeble included); Clips is filled when withClips is true.
        /// </summary>
        public Output<RecapInfo> GetRecapData(ulong recapId, bool withClips = false)
        {
            // Data.Model is set below without a null check, relying on Output's constructor having
            // created Data.
            var output = new Output<RecapInfo>();
            try
            {
                log.InfoFormat("RecapEngine::GetRecapData recapId: {0}, clips: {1}", recapId, withClips);
                Output<Recap> recap = GetById(recapId);
                // The read's code is copied even on failure, so a missing recap answers
                // RecapNotFound with a null Model.
                output.ResultCode = recap.ResultCode;
                output.Data.Model = recap.Data;
                if (!output.HasError && withClips)
                {
                    Output<ClipList> clips = GetRecapClips(recapId);
                    // A failed clip read replaces the Success of the recap read.
                    output.ResultCode = clips.ResultCode;
                    output.Data.Clips = clips.Data.entities;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::GetRecapData recapId: {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
            }
            return output;
        }

        /// <summary>
        /// Filters left at 0 or empty are ignored; the description matches anywhere in the text.
        /// </summary>
        public Output<RecapList> GetListByFilter(RecapFilter recapFilter)
        {
            log.InfoFormat("RecapEngine::GetListByFilter customer {0}, description {1}, recap {2}", recapFilter.customerId, recapFilter.recapDescription, recapFilter.recapId);
            var conditions = new List<string>();
            var mysqlParamList = new List<MySqlParameter>();
            // Each active filter adds one condition and its parameter. With none, every recap
            // comes back, newest first.
            if (recapFilter.customerId != 0)
            {
                conditions.Add("r.customerId = @customerId");
                mysqlParamList.Add(new MySqlParameter("@customerId", recapFilter.customerId));
            }
            if (recapFilter.recapId != 0)
            {
                conditions.Add("r.recapId = @recapId");
                mysqlParamList.Add(new MySqlParameter("@recapId", recapFilter.recapId));
            }
            if (!string.IsNullOrWhiteSpace(recapFilter.recapDescription))
            {
                conditions.Add("r.recapDescription LIKE @recapDescription");
                // The term is URL-encoded like the stored text, so "foo bar" searches for
                // "%foo+bar%".
                mysqlParamList.Add(new MySqlParameter("@recapDescription", "%" + HttpUtility.UrlEncode(recapFilter.recapDescription.Trim()) + "%"));
            }
            // For example customerId 5, recapId 0 and no description give "WHERE r.customerId =
            // @customerId ORDER BY r.dateCreation DESC".
            string clause = (conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "") + " ORDER BY r.dateCreation DESC";
            return GetList<RecapList, Recap>(nameof(GetListByFilter), RecapHelper.ConvertFrom, clause, mysqlParamList.ToArray());
        }

        /// <summary>
        /// The customer's recaps that are not live, newest first, leaving out recapIdsExclude,
        /// matching recapTitle when given and at most takeNumber of them.
        /// </summary>
        public Output<RecapListInfo> GetRecaps(RecapsCustomerPaginate input)
        {
            log.InfoFormat("RecapEngine::GetRecaps customer {0}, take {1}, title {2}", input.customerId, input.takeNumber, input.recapTitle);
            string clause = "WHERE r.customerId = @customerId AND r.liveStartDate IS NULL";
            var mysqlParamList = new List<MySqlParameter> { new MySqlParameter("@customerId", input.customerId) };
            // A null or empty exclusion list adds no condition.
            if (input.recapIdsExclude != null && input.recapIdsExclude.Count > 0)
            {
                // One named parameter per excluded id keeps the values out of the SQL text. Ids 7
                // and 9 give "NOT IN (@exclude0,@exclude1)" with @exclude0 = 7 and @exclude1 = 9.
                clause += " AND r.recapId NOT IN (" + string.Join(",", input.recapIdsExclude.Select((id, i) => "@exclude" + i)) + ")";
                mysqlParamList.AddRange(input.recapIdsExclude.Select((id, i) => new MySqlParameter("@exclude" + i, id)));
            }
            if (!string.IsNullOrWhiteSpace(input.recapTitle))
            {
                clause += " AND r.recapTitle LIKE @recapTitle";
                mysqlParamList.Add(new MySqlParameter("@recapTitle", "%" + HttpUtility.UrlEncode(input.recapTitle.Trim()) + "%"));
            }
            clause += " ORDER BY r.dateCreation DESC";
            // LIMIT follows ORDER BY, so takeNumber caps the newest matches. Without it every
            // match is returned.
            if (input.takeNumber.HasValue)
            {
                clause += " LIMIT @takeNumber";
                mysqlParamList.Add(new MySqlParameter("@takeNumber", input.takeNumber.Value));
            }
            return GetListInfo(nameof(GetRecaps), clause, mysqlParamList.ToArray());
        }

        /// <summary>
        /// The customer's live recaps still open, shown on top of the paginated list.
        /// </summary>
        public Output<RecapListInfo> GetRecapVisibleAlways(ulong customerId)
        {
            log.InfoFormat("RecapEngine::GetRecapVisibleAlways customer {0}", customerId);
            // Unlike GetListRecapLiveById, this leaves out lives already closed, whose liveEndDate
            // is set.
            return GetListInfo(nameof(GetRecapVisibleAlways), "WHERE r.customerId = @customerId AND" + Live + " AND r.liveEndDate IS NULL ORDER BY r.liveStartDate DESC",
                new MySqlParameter("@customerId", customerId));
        }

        public Output<RecapList> GetRandomRecaps()
        {
            log.InfoFormat("RecapEngine::GetRandomRecaps invoked");
            // No filter: up to 10 recaps in random order, drawn anew on each call.
            return GetList<RecapList, Recap>(nameof(GetRandomRecaps), RecapHelper.ConvertFrom, "ORDER BY RAND() LIMIT 10");
        }

        /// <summary>
        /// category is a categoryId or a categoryDescription of sportcategories.
        /// </summary>
        public Output<RecapList> GetRandomRecaps(string category)
        {
            log.InfoFormat("RecapEngine::GetRandomRecaps category {0}", category);
            // Matches either the id compared as text or a category description. For example
            // category "3" matches recaps with categoryId 3.
            return GetList<RecapList, Recap>(nameof(GetRandomRecaps), RecapHelper.ConvertFrom,
                "WHERE CAST(r.categoryId AS CHAR) = @category OR r.categoryId IN (SELECT categoryId FROM sportcategories WHERE categoryDescription = @category) ORDER BY RAND() LIMIT 10",
                new MySqlParameter("@category", category));
        }

        public Output<ClipList> GetRecapClips(ulong recapId)
        {
            log.InfoFormat("RecapEngine::GetRecapClips recap {0}", recapId);
            // Uses ClipEngine's filtered list with only recapId set; the engine is disposed once
            // the list is read.
            using (ClipEngine clipEngine = GetClipEngine())
            {
                return clipEngine.GetListByFilter(new ClipFilter { recapId = recapId });
            }
        }

        /// <summary>
        /// Recaps linked to the hashtag (hashtagcorrelation, itemType 2) by CreateHashTagsList or by
        /// HashtagEngine.AddRecap.
        /// </summary>
        public Output<RecapListInfo> GetRecapListByIdHashtag(ulong hashtagId)
        {
            log.InfoFormat("RecapEngine::GetRecapListByIdHashtag hashtag {0}", hashtagId);
            return GetListInfo(nameof(GetRecapListByIdHashtag), "WHERE r.recapId IN (SELECT itemId FROM hashtagcorrelation WHERE itemType = 2 AND hashtagId = @hashtagId) ORDER BY r.dateCreation DESC",
                new MySqlParameter("@hashtagId", hashtagId));
        }

        /// <summary>
        /// Counts the customer's live recaps when live is true, the others when false.
        /// </summary>
        public Output<uint> CustomerCount(ulong customerId, bool live)
        {
            log.InfoFormat("RecapEngine::CustomerCount customer {0}, live {1}", customerId, live);
            // live only picks between two fixed SQL tails, "IS NOT NULL" or "IS NULL"; the
            // customer goes in as a parameter.
            return Count(nameof(CustomerCount), "SELECT count(*) FROM recaps r WHERE r.customerId = @customerId AND r.liveStartDate IS " + (live ? "NOT NULL" : "NULL"),
                new MySqlParameter("@customerId", customerId));
        }

        public Output<uint> CustomerJaldeTroCount(ulong customerId)
        {
            return CustomerCount(customerId, true);
        }

        public Output<uint> ClipsCount(ulong recapId)
        {
            log.InfoFormat("RecapEngine::ClipsCount recap {0}", recapId);
            return Count(nameof(ClipsCount), "SELECT count(*) FROM clips WHERE recapId = @recapId", new MySqlParameter("@recapId", recapId));
        }
        #endregion

        #region Clips in a recap
        /// <summary>
        /// Puts an original clip into the recap for the recap owner (ClipEngine.CopyClip2: same
        /// clipId, zorder and clipCount handled there). A clip already in the recap fails.
        /// </summary>
        public ResultCode AddClip(RecapClipInfo input)
        {
            try
            {
                log.InfoFormat("RecapEngine::AddClip recap {0}, clip {1}", input.recapId, input.clipId);
                // The recap is read first to learn its owner, because the copy is made for the
                // recap owner, not the caller. A missing recap returns its RecapNotFound code.
                Output<Recap> recap = GetById(input.recapId);
                if (recap.HasError)
                {
                    return recap.ResultCode;
                }
                using (ClipEngine clipEngine = GetClipEngine())
                {
                    ulong result = clipEngine.CopyClip2(new inCopyClip { clipId = input.clipId, recapId = input.recapId, customerId = recap.Data.customerId });
                    // CopyClip2 reports through its return value: 0 and 99999999 are taken as
                    // failure, and any other value as success.
                    if (result == 0 || result == 99999999)
                    {
                        log.WarnFormat("RecapEngine::AddClip failed to add clip {0} to recap {1}, result {2}", input.clipId, input.recapId, result);
                        return ResultCode.OperationFailed;
                    }
                }
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::AddClip recap {0}, HR: {1}, Msg: {2}", input.recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// ClipEngine.Delete: removes the clip from the recap and closes the zorder gap; from the
        /// clip's own recap it deletes the clip everywhere.
        /// </summary>
        public ResultCode RemoveClip(RecapClipInfo input)
        {
            log.InfoFormat("RecapEngine::RemoveClip recap {0}, clip {1}", input.recapId, input.clipId);
            using (ClipEngine clipEngine = GetClipEngine())
            {
                // The engine's ResultCode is returned unchanged. There is no try here, so an
                // exception from building the engine or from Delete is not caught in this method.
                return clipEngine.Delete(input.recapId, input.clipId);
            }
        }

        /// <summary>
        /// Writes the positions into clips.zorder (ClipEngine.SortClips), where clips are read back.
        /// </summary>
        public ResultCode SetClipOrder(RecapClipOrderInfo input)
        {
            try
            {
                log.InfoFormat("RecapEngine::SetClipOrder recap {0}", input.recapId);
                using (ClipEngine clipEngine = GetClipEngine())
                {
                    // clipOrder is read as key/value pairs of clip id and position. For example
                    // {12: 0, 15: 1} becomes ClipSort 12 at 0 and ClipSort 15 at 1.
                    return clipEngine.SortClips(input.recapId, input.clipOrder.Select(o => new ClipSort { clipId = o.Key, zOrder = o.Value }).ToList());
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::SetClipOrder recap {0}, HR: {1}, Msg: {2}", input.recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }
        #endregion

        #region Live recaps
        /// <summary>
        /// Sets the live start and reopens the live (liveEndDate back to NULL).
        /// </summary>
        public ResultCode Attivate(RecapLiveDateInfo input)
        {
            log.InfoFormat("RecapEngine::Attivate recap {0}, start {1}", input.recapId, input.liveStartDate);
            // Clearing liveEndDate opens a closed live again, so it shows in GetRecapVisibleAlways
            // once more; isChangeble is left as it is.
            return Execute(nameof(Attivate), "UPDATE recaps SET liveStartDate = @liveStartDate, liveEndDate = NULL WHERE recapId = @recapId",
                new MySqlParameter("@liveStartDate", input.liveStartDate), new MySqlParameter("@recapId", input.recapId));
        }

        public ResultCode CloseJaldeTro(inCloseJaldeTro input)
        {
            log.InfoFormat("RecapEngine::CloseJaldeTro recap {0}", input.recapId);
            // liveEndDate takes the server's NOW(). NotifyRecap also calls this for a live still
            // open.
            return Execute(nameof(CloseJaldeTro), "UPDATE recaps SET liveEndDate = NOW() WHERE recapId = @recapId", new MySqlParameter("@recapId", input.recapId));
        }

        /// <summary>
        /// Scheduler hook: live recaps whose liveEndDate has passed stop taking clips
        /// (isChangeble = 0, which RecapController.AddClip checks).
        /// </summary>
        public ResultCode DisableJaldeTro()
        {
            log.InfoFormat("RecapEngine::DisableJaldeTro invoked");
            // The isChangeble = 1 test skips rows already disabled, so a repeated run updates only
            // newly expired lives.
            return Execute(nameof(DisableJaldeTro), "UPDATE recaps r SET r.isChangeble = 0 WHERE" + Live + " AND r.liveEndDate <= NOW() AND r.isChangeble = 1");
        }

        public Output<RecapListInfo> GetListRecapLiveById(ulong customerId)
        {
            log.InfoFormat("RecapEngine::GetListRecapLiveById customer {0}", customerId);
            // Every live recap of the customer, open or closed, latest start first.
            return GetListInfo(nameof(GetListRecapLiveById), "WHERE r.customerId = @customerId AND" + Live + " ORDER BY r.liveStartDate DESC",
                new MySqlParameter("@customerId", customerId));
        }

        /// <summary>
        /// The customer's open live recaps that still take clips, by the rule of
        /// RecapController.AddClip (isChangeble and liveStartDate not yet passed).
        /// </summary>
        public Output<RecapListInfo> GetCustomerAvailableJaldeTro(ulong customerId)
        {
            log.InfoFormat("RecapEngine::GetCustomerAvailableJaldeTro customer {0}", customerId);
            // Ascending start, so the earliest upcoming live comes first.
            return GetListInfo(nameof(GetCustomerAvailableJaldeTro), "WHERE r.customerId = @customerId AND r.isChangeble = 1 AND r.liveStartDate >= NOW() AND r.liveEndDate IS NULL ORDER BY r.liveStartDate",
                new MySqlParameter("@customerId", customerId));
        }

        /// <summary>
        /// Live recaps of the customers that customerId follows, each with its clips.
        /// </summary>
        public Output<RecapListInfo> GetListRecapLiveSegueConClipsById(ulong customerId)
        {
            log.InfoFormat("RecapEngine::GetListRecapLiveSegueConClipsById customer {0}", customerId);
            // Only lives of customers that customerId follows; the customer's own lives come in
            // only if they follow themselves.
            Output<RecapListInfo> output = GetListInfo(nameof(GetListRecapLiveSegueConClipsById),
                "WHERE" + Live + " AND r.customerId IN (SELECT followedCustomerId FROM customersubscriptions WHERE customerId = @customerId) ORDER BY r.liveStartDate DESC",
                new MySqlParameter("@customerId", customerId));
            if (output.HasError)
            {
                return output;
            }
            using (ClipEngine clipEngine = GetClipEngine())
            {
                // One clip query per recap. Each result overwrites output.ResultCode, so the last
                // recap's clip read sets the final code.
                foreach (RecapInfoClips recap in output.Data.entities)
                {
                    Output<ClipList> clips = clipEngine.GetListByFilter(new ClipFilter { recapId = recap.recapId });
                    output.ResultCode = clips.ResultCode;
                    recap.Clips = clips.Data.entities;
                }
            }
            return output;
        }

        /// <summary>
        /// The customers taking part in the live recap: those who have clips in it.
        /// </summary>
        public Output<CustomerList> GetListCustomerRecapLiveById(ulong recapId)
        {
            var output = new Output<CustomerList>();
            // Customers is set before the try, so it is an empty list rather than null when the
            // query fails.
            output.Data.Customers = new List<Customer>();
            try
            {
                log.InfoFormat("RecapEngine::GetListCustomerRecapLiveById recap {0}", recapId);
                // Because of IN, a customer appears once however many clips they have in the
                // recap.
                string query = "SELECT c.* FROM customer c WHERE c.customerId IN (SELECT customerId FROM clips WHERE recapId = @recapId)";
                using (MySqlDataReader rdr = GetDataFor(query, new MySqlParameter("@recapId", recapId)))
                {
                    while (rdr.Read())
                    {
                        output.Data.Customers.Add(CustomerHelper.ConvertFrom(rdr));
                    }
                    rdr.Close();
                }
                // Hands the customers and the web path to CustomerHelper.LoadCustomerFile, after
                // the reader is closed.
                CustomerHelper.LoadCustomerFile(fileHelper, output.Data.Customers, _configurationSettings.WebPath);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::GetListCustomerRecapLiveById recap {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
            }
            return output;
        }
        #endregion

        #region Subscriptions and hashtags
        public ResultCode SubscribeRecap(inSubcribeRecap input)
        {
            log.InfoFormat("RecapEngine::SubscribeRecap recap {0}, customer {1}", input.recapId, input.customerId);
            // INSERT IGNORE: a row the table's keys reject is skipped without an error.
            return Execute(nameof(SubscribeRecap), "INSERT IGNORE INTO recapsubscriptions (customerId, recapId) VALUES (@customerId, @recapId)",
                new MySqlParameter("@customerId", input.customerId), new MySqlParameter("@recapId", input.recapId));
        }

        public ResultCode UnsubscribeRecap(inSubcribeRecap input)
        {
            log.InfoFormat("RecapEngine::UnsubscribeRecap recap {0}, customer {1}", input.recapId, input.customerId);
            return Execute(nameof(UnsubscribeRecap), "DELETE FROM recapsubscriptions WHERE customerId = @customerId AND recapId = @recapId",
                new MySqlParameter("@customerId", input.customerId), new MySqlParameter("@recapId", input.recapId));
        }

        /// <summary>
        /// Creates each missing hashtag (HashtagEngine.CreateIfNotExist), links it to the recap once
        /// (hashtagcorrelation, itemType 2, as HashtagEngine.AddRecap) and to the customer
        /// (HashtagEngine.AssociaIfNotExist, read by GET /api/hashtag/getbycustomerId).
        /// </summary>
        public ResultCode CreateHashTagsList(inCreateHashtag input)
        {
            try
            {
                log.InfoFormat("RecapEngine::CreateHashTagsList recap {0}, customer {1}", input.recapId, input.customerId);
                // INSERT ... SELECT FROM DUAL WHERE NOT EXISTS adds the link only when it is
                // absent, so running the same list twice adds no duplicate links.
                string query = "INSERT INTO hashtagcorrelation (itemId, hashtagId, itemType) SELECT @recapId, @hashtagId, 2 FROM DUAL"
                             + " WHERE NOT EXISTS (SELECT 1 FROM hashtagcorrelation WHERE itemType = 2 AND itemId = @recapId AND hashtagId = @hashtagId)";
                using (var hashtagEngine = new HashtagEngine(connectionString, log, ConnectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment))
                {
                    // Stops at the first hashtag that fails. No transaction is opened here, so
                    // links already made for earlier hashtags stay.
                    foreach (string hashtag in input.hashTags)
                    {
                        ulong hashtagId = hashtagEngine.CreateIfNotExist(new inUpdatingHashtag { hashtagName = hashtag });
                        // The || chain short-circuits: a hashtagId of 0 skips the link insert, and
                        // a failed insert skips AssociaIfNotExist.
                        if (hashtagId == 0 || ExecuteCommand(query, new MySqlParameter("@recapId", input.recapId), new MySqlParameter("@hashtagId", hashtagId)) != ResultCode.Success
                            || hashtagEngine.AssociaIfNotExist(hashtagId, input.customerId) != ResultCode.Success)
                        {
                            log.WarnFormat("RecapEngine::CreateHashTagsList failed for hashtag {0}, recap {1}", hashtag, input.recapId);
                            return ResultCode.OperationFailed;
                        }
                    }
                }
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::CreateHashTagsList recap {0}, HR: {1}, Msg: {2}", input.recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Device tokens of the subscribers of the recap's hashtags.
        /// </summary>
        public List<string> GetRecapHashtagNotificationList(ulong recapId)
        {
            try
            {
                log.InfoFormat("RecapEngine::GetRecapHashtagNotificationList recap {0}", recapId);
                // Customers subscribed to any hashtag linked to the recap; the DISTINCT in
                // DeviceTokens keeps each token once even when it matches several hashtags.
                return GetTokens(" AND d.customerId IN (SELECT hs.customerId FROM hashtagsubscriptions hs JOIN hashtagcorrelation rh ON rh.hashtagId = hs.hashtagId WHERE rh.itemType = 2 AND rh.itemId = @recapId)",
                    new MySqlParameter("@recapId", recapId));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::GetRecapHashtagNotificationList recap {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
                // On error the answer is an empty list, the same as having no subscribers.
                return new List<string>();
            }
        }
        #endregion

        #region Notifications
        /// <summary>
        /// Tells the followers of customerId that a live recap was scheduled.
        /// </summary>
        public ResultCode PushNotificationToFollowersForJaldeTro(ulong customerId, string recapTitle, ulong recapId)
        {
            try
            {
                log.InfoFormat("RecapEngine::PushNotificationToFollowersForJaldeTro customer {0}, recap {1}", customerId, recapId);
                // Followers only: customers whose customersubscriptions row has the given customer
                // as followedCustomerId.
                List<string> tokens = GetTokens(" AND d.customerId IN (SELECT customerId FROM customersubscriptions WHERE followedCustomerId = @customerId)",
                    new MySqlParameter("@customerId", customerId));
                // recapTitle goes into the body as passed, and no clip id is sent.
                Send(tokens, NotificationTitle, $"📅 Nuovo live recap {recapTitle} in programma", recapId, null);
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::PushNotificationToFollowersForJaldeTro customer {0}, HR: {1}, Msg: {2}", customerId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        public ResultCode PushNotificationToFollowersForHashTag(string message, string deviceToken, ulong recapId, ulong clipId)
        {
            try
            {
                log.InfoFormat("RecapEngine::PushNotificationToFollowersForHashTag recap {0}, clip {1}", recapId, clipId);
                // message is sent as given, with no {0} substitution, to the one token passed in.
                Send(new List<string> { deviceToken }, NotificationTitle, message, recapId, clipId);
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::PushNotificationToFollowersForHashTag recap {0}, HR: {1}, Msg: {2}", recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        public ResultCode NotifyJaldeTroStarting(inNotifyJaldeTro input)
        {
            return NotifyAudience(nameof(NotifyJaldeTroStarting), input, "🟡 Il live recap {0} sta per iniziare", out _);
        }

        /// <summary>
        /// Sends only when isSendLive is set; answers the device tokens notified.
        /// </summary>
        public List<string> NotifyJaldeTroStarted(inNotifyJaldeTro input)
        {
            List<string> tokens = new List<string>();
            // Without isSendLive nothing is read or sent, and the empty list is returned.
            if (!input.isSendLive)
            {
                log.InfoFormat("RecapEngine::NotifyJaldeTroStarted recap {0}: live notification not requested", input.recapId);
                return tokens;
            }
            // Its ResultCode is dropped; the caller only sees the tokens, which stay empty when
            // the recap could not be read.
            NotifyAudience(nameof(NotifyJaldeTroStarted), input, "🟢 Il live recap {0} è iniziato", out tokens);
            return tokens;
        }

        public ResultCode NotifyJaldeTroPublished(inNotifyJaldeTro input)
        {
            return NotifyAudience(nameof(NotifyJaldeTroPublished), input, "▶️ Il recap {0} è stato pubblicato", out _);
        }

        /// <summary>
        /// Closes the live of the recap if still open (its id goes into recapIdClose), then notifies
        /// the followers and subscribers.
        /// </summary>
        public ResultCode NotifyRecap(inNotifyJaldeTro input, out List<string> recapIdClose)
        {
            recapIdClose = new List<string>();
            try
            {
                log.InfoFormat("RecapEngine::NotifyRecap recap {0}", input.recapId);
                Output<Recap> recap = GetById(input.recapId);
                if (recap.HasError)
                {
                    return recap.ResultCode;
                }
                // Only a live still open is closed. A recap that is not live, or already closed,
                // goes straight to notification.
                if (recap.Data.liveStartDate != null && recap.Data.liveEndDate == null)
                {
                    ResultCode rc = CloseJaldeTro(new inCloseJaldeTro { recapId = input.recapId });
                    if (rc != ResultCode.Success)
                    {
                        return rc;
                    }
                    // Ids come back as strings; for example recap 42 gives ["42"].
                    recapIdClose.Add(input.recapId.ToString());
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::NotifyRecap recap {0}, HR: {1}, Msg: {2}", input.recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
            // Called outside the try: NotifyAudience reads the recap again and catches its own
            // errors.
            return NotifyAudience(nameof(NotifyRecap), input, "▶️ Guarda il recap {0}", out _);
        }

        /// <summary>
        /// Sends input.title (default Jaldetro) and input.message (default defaultMessage), where
        /// {0} stands for the recap title, to the followers of the owner and the subscribers of the
        /// recap, or to every device when isSendAll is true.
        /// </summary>
        private ResultCode NotifyAudience(string caller, inNotifyJaldeTro input, string defaultMessage, out List<string> tokens)
        {
            tokens = new List<string>();
            try
            {
                log.InfoFormat("RecapEngine::{0} recap {1}, clip {2}, all {3}", caller, input.recapId, input.clipId, input.isSendAll);
                Output<Recap> recap = GetById(input.recapId);
                if (recap.HasError)
                {
                    log.WarnFormat("RecapEngine::{0} recap {1} not read", caller, input.recapId);
                    return recap.ResultCode;
                }
                // isSendAll is nullable, and only true sends to every stored token; the empty
                // condition leaves DeviceTokens unchanged. Null or false means the owner's
                // followers and the recap's subscribers.
                tokens = input.isSendAll == true ? GetTokens("") : GetTokens(RecapAudience, new MySqlParameter("@recapId", input.recapId));
                // Replace rather than string.Format, so other braces in a custom message do no
                // harm. For example "Guarda {0}" with title "Finale" gives "Guarda Finale".
                string body = (input.message ?? defaultMessage).Replace("{0}", recap.Data.recapTitle);
                Send(tokens, input.title ?? NotificationTitle, body, input.recapId, input.clipId);
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::{0} recap {1}, HR: {2}, Msg: {3}", caller, input.recapId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        private List<string> GetTokens(string condition, params MySqlParameter[] param)
        {
            var tokens = new List<string>();
            // condition must be empty or begin with " AND " because it is appended to the fixed
            // WHERE of DeviceTokens.
            using (MySqlDataReader rdr = GetDataFor(DeviceTokens + condition, param))
            {
                while (rdr.Read())
                {
                    // Column 0 is tokenDevice, the only column selected.
                    tokens.Add(rdr.GetString(0));
                }
                rdr.Close();
            }
            return tokens;
        }

        private void Send(List<string> tokens, string title, string body, ulong recapId, ulong? clipId)
        {
            log.InfoFormat("RecapEngine::Send recap {0}, clip {1}, devices {2}", recapId, clipId, tokens.Count);
            // An empty token list never reaches the push service.
            if (tokens.Count > 0)
            {
                // Blocks on the async send, so the calling request waits for the push call. An
                // exception from the send propagates to the calling method's catch.
                pushNotifications.SendPushNotification(tokens, title, body, recapId, clipId).GetAwaiter().GetResult();
            }
        }
        #endregion

        #region Private methods
        private ResultCode Execute(string caller, string sql, params MySqlParameter[] param)
        {
            // ExecuteCommand's code is passed through unchanged; only a non-Success code is
            // logged.
            ResultCode rc = ExecuteCommand(sql, param);
            if (rc != ResultCode.Success)
            {
                log.WarnFormat("RecapEngine::{0} failed, rc {1}", caller, rc);
            }
            return rc;
        }

        private Output<uint> Count(string caller, string sql, params MySqlParameter[] param)
        {
            // Data starts at 0, so a query that reads no row answers 0 with Success.
            var output = new Output<uint>();
            try
            {
                using (MySqlDataReader rdr = GetDataFor(sql, param))
                {
                    if (rdr.Read())
                    {
                        // Convert.ToUInt32 turns the 64-bit value that count(*) gives into uint.
                        output.Data = Convert.ToUInt32(rdr[0]);
                    }
                    rdr.Close();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::{0} HR: {1}, Msg: {2}", caller, ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
            }
            return output;
        }

        private Output<RecapListInfo> GetListInfo(string caller, string clause, params MySqlParameter[] param)
        {
            return GetList<RecapListInfo, RecapInfoClips>(caller, RecapHelper.ConvertFromRecapInfo, clause, param);
        }

        /// <summary>
        /// L must derive from EntityList&lt;T&gt; so entities can be assigned. The new() constraint
        /// guarantees the parameterless constructor Output needs to create Data.
        /// </summary>
        private Output<L> GetList<L, T>(string caller, Func<IDataReader, T> map, string clause, params MySqlParameter[] param)
            where L : EntityList<T>, new() where T : Recap
        {
            var output = new Output<L>();
            try
            {
                output.Data.entities = ReadRecaps(map, clause, param);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RecapEngine::{0} HR: {1}, Msg: {2}", caller, ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
            }
            return output;
        }

        /// <summary>
        /// Reads "SELECT r.* FROM recaps r " + clause with the given mapper, adds isChangeble (which
        /// the mappers leave out) and the web path of the covers.
        /// </summary>
        private List<T> ReadRecaps<T>(Func<IDataReader, T> map, string clause, params MySqlParameter[] param) where T : Recap
        {
            var recaps = new List<T>();
            // clause is joined as raw SQL after the alias r. It must name columns with r. and
            // carry its own WHERE, ORDER BY and LIMIT, and values go only in param.
            using (MySqlDataReader rdr = GetDataFor("SELECT r.* FROM recaps r " + clause, param))
            {
                while (rdr.Read())
                {
                    T recap = map(rdr);
                    // Set here for every mapper, so GetById and every list answer carry
                    // isChangeble.
                    recap.isChangeble = rdr.GetBoolean("isChangeble");
                    recaps.Add(recap);
                }
                rdr.Close();
            }
            // Cover paths get the web path only after the reader is closed and the whole list is
            // read.
            RecapHelper.LoadRecapFile(fileHelper, recaps, _configurationSettings.WebPath);
            return recaps;
        }
        #endregion
    }
}
