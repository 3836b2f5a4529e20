/*
 * Manages customer-owned collections of recaps in MySQL: it creates, renames, deletes and reorders
 * collections, links recaps to them, stores a cover image, and reads collections back with their
 * recaps filled in. Every write first goes through IsErrorCollectionCrud, which uses the private
 * existence queries to check the customer, the collection's existence and ownership, and each
 * recap. Create and Update then reuse AddRecapToCollection, so each link is validated again. Reads
 * and writes go through the inherited GetDataFor and ExecuteCommand. Collection ids come from a
 * sequence held by UtilityEngine and full recap data from RecapEngine, each built fresh with this
 * engine's settings. Display order is kept in collectionZorder, where Create puts each new
 * collection at position 1.
 */
using HtmlAgilityPack;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using MySql.Data.MySqlClient;
using recapweb.Common;
using recapweb.Extensions;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models.DataBase;
using recapweb.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using static recapweb.Models.UtilityEngine;
using System.Net.Http.Headers;
using System.Web;

namespace recapweb.Models
{
    /// <summary>
    /// Relies on the RecapwebDBEngine base for GetDataFor, ExecuteCommand and the
    /// ConnectionStringManager used in every method below.
    /// </summary>
    public class CollectionEngine : RecapwebDBEngine
    {
        private readonly ILoggerManager log = default;
        private readonly IFileHelper fileHelper = default;
        /// <summary>
        /// Used only to build the UtilityEngine and RecapEngine helpers, together with the other
        /// injected services.
        /// </summary>
        private readonly string connectionString = default;
        private readonly IPushNotifications pushNotifications = default;
        private readonly SmtpSettings _smtpSettings;
        private readonly ConfigurationSettings _configurationSettings;
        private readonly IConnectionStringManager _connectionStringManager;
        /// <summary>
        /// Passed unchanged to each helper engine this class creates.
        /// </summary>
        protected IHostingEnvironment _hostingEnvironment;

        public CollectionEngine(
            string connectionString,
            ILoggerManager logger,
            IConnectionStringManager connectionStringManager,
            IFileHelper fileHelper,
            IPushNotifications pushNotifications,
            SmtpSettings smtpSettings,
            ConfigurationSettings configurationSettings, IHostingEnvironment hostingEnvironment) : base(connectionString, logger, connectionStringManager)
        {
            log = logger;
            this.fileHelper = fileHelper;
            this.connectionString = connectionString;
            this.pushNotifications = pushNotifications;
            _smtpSettings = smtpSettings;
            _configurationSettings = configurationSettings;
            // Takes the manager from the base class's ConnectionStringManager property, which
            // SortCollections also calls directly to commit.
            _connectionStringManager = ConnectionStringManager;
            _hostingEnvironment = hostingEnvironment;
        }

        /// <summary>
        /// Has no resources of its own to release; helper engines are disposed by the using blocks
        /// that create them.
        /// </summary>
        protected override void OnDispose()
        {

        }

        /// <summary>
        /// Returns a new engine on each call; the caller owns it and wraps it in using, as Create
        /// does around each sequence call.
        /// </summary>
        private UtilityEngine GetUtilityEngine()
        {
            return new UtilityEngine(connectionString, log, _connectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }

        /// <summary>
        /// Used by GetCollections to turn recap ids into full recaps; disposed when that method's
        /// using block ends.
        /// </summary>
        private RecapEngine GetRecapEngine()
        {
            return new RecapEngine(connectionString, log, _connectionStringManager, fileHelper, pushNotifications, _smtpSettings, _configurationSettings, _hostingEnvironment);
        }


        #region "Utilities [private]"
        /// <summary>
        /// True when the query returns at least one row; the reader is closed before the result is
        /// returned.
        /// </summary>
        private bool IsExistCustomer(ulong customerId)
        {
            var sql = new StringBuilder("SELECT * FROM customer WHERE customerid = @customerId");
            var param = new List<MySqlParameter> {
                new MySqlParameter("@customerId", customerId)
            };
            using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
            {
                bool ret = reader.Read();
                reader.Close();
                return ret;
            }
        }

        /// <summary>
        /// Same pattern as IsExistCustomer: any row for this recap id means the recap exists.
        /// </summary>
        private bool IsExistRecap(ulong recapId)
        {
            var sql = new StringBuilder("SELECT * FROM recaps WHERE recapId = @recapId");
            var param = new List<MySqlParameter> {
                new MySqlParameter("@recapId", recapId)
            };
            using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
            {
                bool ret = reader.Read();
                reader.Close();
                return ret;
            }
        }
        /// <summary>
        /// True only when the collection exists and the owner read from its first row equals
        /// customerId. A missing collection and one owned by someone else both give false, so
        /// callers check IsExistCollection first to tell the two apart.
        /// </summary>
        private bool IsExistCollectionAndCustomer(ulong collectionId, ulong customerId)
        {
            var sql = new StringBuilder("SELECT * FROM collections WHERE collectionId = @collectionId");
            var param = new List<MySqlParameter> {
                new MySqlParameter("@collectionId", collectionId)
            };
            using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
            {
                var ret = reader.Read() && CollectionHelper.ConvertFrom(reader).CustomerId == customerId;
                reader.Close();
                return ret;
            }
        }
        /// <summary>
        /// True when a link row exists for this exact collection and recap pair.
        /// </summary>
        private bool IsExistCollectionAndRecap(ulong collectionId, ulong recapId)
        {
            var sql = new StringBuilder("SELECT * FROM collectionsrecaps WHERE collectionId = @collectionId AND recapId = @recapId");
            var param = new List<MySqlParameter> {
                new MySqlParameter("@collectionId", collectionId),
                new MySqlParameter("@recapId", recapId)
            };
            using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
            {
                bool ret = reader.Read();
                reader.Close();
                return ret;
            }
        }

        /// <summary>
        /// Existence only, with no ownership check; used before IsExistCollectionAndCustomer so a
        /// missing collection gets its own error code.
        /// </summary>
        private bool IsExistCollection(ulong collectionId)
        {
            var sql = new StringBuilder("SELECT * FROM collections WHERE collectionId = @collectionId");
            var param = new List<MySqlParameter> {
                new MySqlParameter("@collectionId", collectionId)
            };
            using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
            {
                bool ret = reader.Read();
                reader.Close();
                return ret;
            }
        }

        #endregion

        /// <summary>
        /// Returns the first problem found as a ResultCode, or Success. Checks run in a fixed
        /// order: customer, collection existence, collection ownership, then each recap in list
        /// order, so one call reports at most one error. A null collectionId skips both collection
        /// checks and the link check; a null or empty recapIds skips all recap checks.
        /// </summary>
        public ResultCode IsErrorCollectionCrud(ulong customerId, ulong? collectionId, List<ulong> recapIds, bool? isAddRecapId)
        {
            var ret = ResultCode.Success;

            if (!IsExistCustomer(customerId))
            {
                log.InfoFormat("CollectionEngine::IsErrorCollectionCrud Not found Customer {0}", customerId);
                return ResultCode.CustomerNotFound;
            }
            if (collectionId != null && !IsExistCollection((ulong)collectionId))
            {
                log.InfoFormat("CollectionEngine::IsErrorCollectionCrud Not found Collection {0}", collectionId);
                return ResultCode.CollectionNotFound;
            }
            // Runs only after existence has passed, so a false here means the collection belongs
            // to another customer.
            if (collectionId != null && !IsExistCollectionAndCustomer((ulong)collectionId, customerId))
            {
                log.InfoFormat("CollectionEngine::IsErrorCollectionCrud Collection {0} not associated with user {1}", collectionId, customerId);
                return ResultCode.CollectionNotCustomer;
            }
            if (recapIds != null)
            {
                // Stops at the first failing recap; ids after it are not checked.
                foreach (var recapId in recapIds)
                {
                    if (!IsExistRecap(recapId))
                    {
                        log.InfoFormat("CollectionEngine::IsErrorCollectionCrud Not found Recap {0}", recapId);
                        ret = ResultCode.RecapNotFound;
                        break;
                    }
                    // isAddRecapId says which link state is an error: when adding (true) an
                    // existing link fails, and when removing (false) a missing link fails.
                    // Example: recap 7 already in collection 3 with true gives true == true, so
                    // CollectionRecapAlreadyExist; with false the test is true == false and the
                    // recap passes.
                    if (collectionId is not null && isAddRecapId != null && IsExistCollectionAndRecap((ulong)collectionId, recapId) == (bool)isAddRecapId)
                    {
                        if (isAddRecapId == true)
                        {
                            log.InfoFormat("CollectionEngine::IsErrorCollectionCrud Recap {0} associated whit Collection {1}", recapId, collectionId);
                            ret = ResultCode.CollectionRecapAlreadyExist;
                        }
                        else
                        {
                            log.InfoFormat("CollectionEngine::IsErrorCollectionCrud Recap {0} not associated whit Collection {1}", recapId, collectionId);
                            ret = ResultCode.CollectionRecapNotFound;
                        }
                        break;
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Saves the cover image, if any, through fileHelper under the collection id and records
        /// the returned file name on the row. An empty Cover, or a blank name back from SaveImage,
        /// leaves the row unchanged and still returns Success.
        /// </summary>
        public ResultCode SaveCollectionFile(CollectionBase item)
        {
            try
            {
                log.InfoFormat("CollectionEngine::SaveCollectionFile collection: {0}", item.Id);
                if (!String.IsNullOrEmpty(item.Cover))
                {
                    var coverFile = fileHelper.SaveImage(item.Cover, "CollectionFileImg", item.Id.ToString());
                    if (!String.IsNullOrWhiteSpace(coverFile))
                    {
                        return UpdateCollectionCover(item.Id, coverFile);

                    }
                }
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                // Any exception from saving or updating becomes GenericException; nothing is
                // rethrown.
                log.ErrorFormat("CollectionEngine::SaveCollectionFile collection: {0}, HR: {1}, Msg: {2}", item.Id, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Any non-success from the update is reported as RegistrationFailed rather than passed
        /// through.
        /// </summary>
        internal ResultCode UpdateCollectionCover(ulong collectionId, string collectionFile)
        {
            try
            {
                log.InfoFormat("CollectionEngine::UpdateCollectionCover collectionId: {0} - collectionFile: {1}", collectionId, collectionFile);
                var sql = "UPDATE collections SET collectionCover = @collectionCover WHERE collectionId = @collectionId;";
                var param = new List<MySqlParameter> {
                    new MySqlParameter("@collectionId", collectionId),
                    new MySqlParameter("@collectionCover", collectionFile)

                };
                var result = ExecuteCommand(sql, param.ToArray());
                if (result != ResultCode.Success)
                {
                    log.WarnFormat("CollectionEngine::UpdateCollectionCover failed to Update collection {0}", collectionId);
                    return ResultCode.RegistrationFailed;
                }
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::UpdateCollection collection: {0} HR: {1}, Msg: {2}", collectionId, ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Creates a collection at the top of the customer's order, then links the requested
        /// recaps. The returned object carries the status and, once the row exists, the new id,
        /// even when linking fails.
        /// </summary>
        internal outCreationalCollection Create(CollectionInsUpd input)
        {
            outCreationalCollection ret = new outCreationalCollection();

            try
            {
                log.InfoFormat("CollectionEngine::Create invoked. input: {0}", JsonSerializer.Serialize(input));

                // With no collection id, this checks only the customer and the existence of each
                // recap; the per-recap link checks happen later in AddRecapToCollection.
                ResultCode status = IsErrorCollectionCrud(input.CustomerId, null, input.RecapIds, true);
                if (status != ResultCode.Success)
                {
                    ret.ss.SetKoAction(status);
                    return ret;
                }

                ulong collectionId = 0;
                using (UtilityEngine utilityEngine = GetUtilityEngine())
                {
                    collectionId = utilityEngine.GetSequence((ulong)SequenceId.Collection);
                }
                // A zero from the sequence means no id was issued, so nothing is written.
                if (collectionId == 0)
                {
                    log.WarnFormat("CollectionEngine::Create failed to get collection id");
                    ret.ss.SetOperationFailed();
                    return ret;
                }

                // Shifts every existing collection of this customer down one place so the new row
                // can take position 1; for example, orders 1, 2, 3 become 2, 3, 4.
                StringBuilder sql = new StringBuilder("UPDATE collections SET collectionZorder = collectionZorder + 1 WHERE collectionCustomerId = @collectionCustomerId;");
                List<MySqlParameter> param = new List<MySqlParameter>();
                param.Add(new MySqlParameter("@collectionCustomerId", input.CustomerId));
                ExecuteCommand(sql.ToString(), param.ToArray());

                sql = new StringBuilder(@"INSERT INTO collections (collectionId, collectionTitle, collectionCustomerId, collectionDate, collectionZorder)
                            VALUES (@collectionId, @collectionTitle, @collectionCustomerId, @collectionDate, @collectionZorder);");
                // The title is stored URL-encoded, so "My trip" is written as "My+trip" and
                // anything reading collectionTitle sees the encoded form. Unlike Update, Create
                // does not trim the title first.
                param = new List<MySqlParameter> {
                    new MySqlParameter("@collectionId", collectionId),
                    new MySqlParameter("@collectionDate", DateTime.Now),
                    new MySqlParameter("@collectionCustomerId", input.CustomerId),
                    new MySqlParameter("@collectionTitle", HttpUtility.UrlEncode(input.Title.ToString())),
                    new MySqlParameter("@collectionZorder", 1)
                 };
                var res = ExecuteCommand(sql.ToString(), param.ToArray());
                if (res != ResultCode.Success)
                {
                    log.WarnFormat("CollectionEngine::Create failed to insert collection {0}", collectionId);
                    ret.ss.SetOperationFailed();
                    return ret;
                }
                // Reached only after a successful insert, so the sequence is updated only once the
                // row exists.
                using (UtilityEngine utilityEngine = GetUtilityEngine())
                {
                    utilityEngine.UpdateSequence((ulong)SequenceId.Collection, collectionId);
                }
                if (collectionId < 1)
                {
                    log.WarnFormat("CollectionEngine::Create failed to register collection {0}", collectionId);
                    ret.ss.SetOperationFailed();
                    return ret;
                }
                // Each link goes through AddRecapToCollection, which validates again, now with the
                // collection id, so a duplicate recap in the input or a failed insert stops the
                // loop. Example: recaps [5, 7, 9] with 7 failing leaves 5 linked, 9 unlinked, and
                // the collection kept.
                bool linkFailed = false;
                foreach (var recapid in input.RecapIds)
                {
                    if (AddRecapToCollection(new CollectionAddDeleteRecap()
                    {
                        CustomerId = input.CustomerId,
                        CollectionId = collectionId,
                        RecapId = recapid
                    }) != ResultCode.Success)
                    {
                        linkFailed = true;
                        break;
                    }
                }

                // The collection is not removed when a link fails; its id is returned with the
                // failed status so the caller still learns it.
                if (linkFailed)
                {
                    ret.collectionId = collectionId;
                    ret.ss.SetOperationFailed();
                    return ret;
                }
                ret.collectionId = collectionId;
                ret.ss.SetSuccess();
                return ret;
            }
            catch (Exception ex)
            {
                // ret.collectionId is set only near the end, so an exception after the insert
                // returns without the new id.
                log.ErrorFormat("CollectionEngine::Create input: {0}, HR: {1}, Msg: {2}", JsonSerializer.Serialize(input), ex.HResult, ex.Message);
                ret.ss.SetGenericException();
                return ret;
            }
        }

        /// <summary>
        /// Renames a collection and replaces its whole recap list with input.RecapIds. Validation
        /// here covers the customer and the collection's existence and ownership; recaps are
        /// validated one by one as they are added.
        /// </summary>
        internal ResultCode Update(CollectionInsUpd input)
        {
            try
            {
                log.InfoFormat("CollectionEngine::Update input: {0}", JsonSerializer.Serialize(input));

                ResultCode status = IsErrorCollectionCrud(input.CustomerId, input.Id, null, null);
                if (status != ResultCode.Success)
                {
                    return status;
                }

                StringBuilder sql = new StringBuilder(@"UPDATE collections
                                                        SET collectionTitle = @collectionTitle
                                                        WHERE collectionId = @collectionId");
                List<MySqlParameter> param = new List<MySqlParameter> {
                    new MySqlParameter("@collectionId", input.Id),
                    new MySqlParameter("@collectionTitle", HttpUtility.UrlEncode(input.Title.Trim()))
                 };
                var res = ExecuteCommand(sql.ToString(), param.ToArray());
                if (res != ResultCode.Success)
                {
                    log.WarnFormat("CollectionEngine::Update failed to insert collection {0}", input.Id);
                    return ResultCode.OperationFailed;
                }

                // Every link is removed before re-adding, because AddRecapToCollection rejects a
                // recap that is already linked; without this step every unchanged recap would fail
                // with CollectionRecapAlreadyExist.
                sql = new StringBuilder("DELETE FROM collectionsrecaps WHERE collectionId = @collectionId;");
                param = new List<MySqlParameter> {
                    new MySqlParameter("@collectionId", input.Id),
                 };
                ExecuteCommand(sql.ToString(), param.ToArray());

                // The ResultCode of each add is not inspected, so once the title update has
                // succeeded Success is returned whatever happened to individual recaps.
                foreach (var recapid in input.RecapIds)
                {
                    AddRecapToCollection(new CollectionAddDeleteRecap()
                    {
                        CustomerId = input.CustomerId,
                        CollectionId = input.Id,
                        RecapId = recapid
                    });
                }

                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::Update input: {0}, HR: {1}, Msg: {2}", JsonSerializer.Serialize(input), ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Removes the links first and then the collection row, stopping at the first failed
        /// command, so no link row is left pointing at a removed collection. The same parameter
        /// array serves both statements.
        /// </summary>
        internal ResultCode Delete(CollectionDelete input)
        {
            try
            {
                log.InfoFormat("CollectionEngine::Delete input: {0}", JsonSerializer.Serialize(input));

                ResultCode status = IsErrorCollectionCrud(input.CustomerId, input.CollectionId, null, null);
                if (status != ResultCode.Success)
                {
                    return status;
                }

                var param = new List<MySqlParameter> {
                        new MySqlParameter("@collectionId", input.CollectionId),
                    };

                var query = "DELETE from collectionsrecaps where collectionId = @collectionId";
                if (ExecuteCommand(query, param.ToArray()) != ResultCode.Success)
                {
                    log.WarnFormat("CollectionEngine::Delete CollectionsRecaps failed to delete collectionId {0}", input.CollectionId);
                    return ResultCode.OperationFailed;
                }

                query = "DELETE from collections where collectionId = @collectionId";
                if (ExecuteCommand(query, param.ToArray()) != ResultCode.Success)
                {
                    log.WarnFormat("CollectionEngine::Delete Collection failed to delete collectionId {0}", input.CollectionId);
                    return ResultCode.OperationFailed;
                }

                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::Delete input: {0}, HR: {1}, Msg: {2}", JsonSerializer.Serialize(input), ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Links one recap after running the full check with isAddRecapId true: customer,
        /// collection existence and ownership, recap existence, and the absence of an existing
        /// link. Returns the ResultCode of ExecuteCommand as is.
        /// </summary>
        internal ResultCode AddRecapToCollection(CollectionAddDeleteRecap input)
        {
            try
            {
                log.InfoFormat("CollectionEngine::AddRecapToCollection input: {0}", JsonSerializer.Serialize(input));

                ResultCode status = IsErrorCollectionCrud(input.CustomerId, input.CollectionId, new List<ulong> { input.RecapId }, true);
                if (status != ResultCode.Success)
                {
                    return status;
                }

                var sql = new StringBuilder(@"INSERT INTO collectionsrecaps (collectionId, recapId)
                                           VALUES (@collectionId, @recapId);");
                var param = new List<MySqlParameter> {
                     new MySqlParameter("@collectionId", input.CollectionId),
                     new MySqlParameter("@recapId", input.RecapId)
                };
                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::AddRecapToCollection input: {0}, HR: {1}, Msg: {2}", JsonSerializer.Serialize(input), ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Mirror of AddRecapToCollection with isAddRecapId false, so the call fails with
        /// CollectionRecapNotFound unless the link exists.
        /// </summary>
        internal ResultCode DeleteRecapToCollection(CollectionAddDeleteRecap input)
        {
            try
            {
                log.InfoFormat("CollectionEngine::DeleteRecapToCollection input: {0}", JsonSerializer.Serialize(input));

                ResultCode status = IsErrorCollectionCrud(input.CustomerId, input.CollectionId, new List<ulong> { input.RecapId }, false);
                if (status != ResultCode.Success)
                {
                    return status;
                }
                var sql = new StringBuilder(@"DELETE FROM collectionsrecaps WHERE collectionId = @collectionId AND recapId = @recapId;");
                var param = new List<MySqlParameter> {
                            new MySqlParameter("@collectionId", input.CollectionId),
                            new MySqlParameter("@recapId", input.RecapId),
                         };
                return ExecuteCommand(sql.ToString(), param.ToArray());
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::DeleteRecapToCollection input: {0}, HR: {1}, Msg: {2}", JsonSerializer.Serialize(input), ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Filters by customer, by collection, by both, or by neither (all collections), and orders
        /// by collectionZorder. It runs one query for the collections, one per collection for its
        /// recap ids, and one GetById call per recap; the recaps come out ordered by creation date.
        /// </summary>
        internal Output<CollectionList> GetCollections(ulong? customerId = null, ulong? collectionId = null)
        {
            log.InfoFormat("CollectionEngine::GetCollections invoked");
            var ret = new Output<CollectionList>();
            ret.Data = new CollectionList();
            ret.Data.entities = new List<Collection>();
            try
            {
                using (RecapEngine recapEngine = GetRecapEngine())
                {
                    StringBuilder sql = new StringBuilder();
                    List<MySqlParameter> param = new List<MySqlParameter>();

                    // Each filter adds " AND ...", and Substring(5) strips the first five
                    // characters, the leading " AND ". Example: both filters give " AND
                    // collectionCustomerId = @customerId AND collectionId = @collectionId", which
                    // becomes "collectionCustomerId = @customerId AND collectionId =
                    // @collectionId" after WHERE.
                    string whereCondition = "";
                    if (customerId != null)
                        whereCondition += " AND collectionCustomerId = @customerId";
                    if (collectionId != null)
                        whereCondition += " AND collectionId = @collectionId";

                    var query = "SELECT * FROM collections" + (whereCondition == "" ? "" : " WHERE " + whereCondition.Substring(5)) + " ORDER BY collectionZorder";

                    sql.Append(query);
                    // Parameters are added only for the filters present, matching the placeholders
                    // built above.
                    if (customerId != null)
                        param.Add(new MySqlParameter("@customerId", customerId));
                    if (collectionId != null)
                        param.Add(new MySqlParameter("@collectionId", collectionId));


                    using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                    {
                        while (reader.Read())
                        {
                            ret.Data.entities.Add(CollectionHelper.ConvertFrom(reader));
                        }
                        reader.Close();
                    }

                    // Called with the configured web path once all collection rows are read,
                    // before any recaps are loaded.
                    CollectionHelper.LoadCollectionFile(fileHelper, ret.Data.entities, _configurationSettings.WebPath);

                    // The sql builder and param list are cleared and reused for each collection;
                    // only recap ids are read here, each into a placeholder Recap.
                    ret.Data.entities.ForEach(collection =>
                    {
                        collection.Recaps = new List<Recap>();


                        query = @"SELECT * FROM collectionsrecaps inner join recaps on recaps.recapId = collectionsrecaps.recapId WHERE collectionId = @collectionId ORDER BY recaps.dateCreation";
                        param.Clear();
                        param.Add(new MySqlParameter("@collectionId", collection.Id));

                        sql.Clear();
                        sql.Append(query);

                        using (var reader = GetDataFor(sql.ToString(), param.ToArray()))
                        {
                            while (reader.Read())
                            {
                                collection.Recaps.Add(new Recap()
                                {
                                    recapId = reader.GetUlong("recapId"),
                                });
                            }
                            reader.Close();
                        }
                    });

                    // Second pass, run after every id reader has been closed: each placeholder is
                    // replaced by the Data that recapEngine.GetById returns for its id, keeping
                    // the date order.
                    ret.Data.entities.ForEach(collection =>
                    {
                        for (int i = 0; i < collection.Recaps.Count(); i++)
                        {
                            collection.Recaps[i] = recapEngine.GetById(collection.Recaps[i].recapId).Data;
                        }
                    });
                }

            }
            catch (Exception ex)
            {
                // On an exception the result carries GenericException together with whatever
                // collections were read before it.
                log.ErrorFormat("CollectionEngine::GetCollections failed HR {0}, Msg: {1}", ex.HResult, ex.Message);
                ret.ResultCode = ResultCode.GenericException;
            }
            return ret;
        }

        /// <summary>
        /// Looks up one collection through GetCollections with no customer filter, so ownership is
        /// not checked here. The ResultCode is copied first, and an error returns before Data.Model
        /// is set.
        /// </summary>
        internal Output<CollectionInfo> GetCollectionsById(ulong collectionId)
        {
            var ret = new Output<CollectionInfo>();
            ret.Data = new CollectionInfo();
            try
            {
                var result = GetCollections(null, collectionId);
                ret.ResultCode = result.ResultCode;
                if (ret.HasError)
                {
                    return ret;
                }

                // FirstOrDefault leaves Model null when no collection has this id.
                ret.Data.Model = result.Data.entities.FirstOrDefault();
                
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::GetCollectionsById: HR: {0}, Msg: {1}", ex.HResult, ex.Message);
                ret.ResultCode = ResultCode.GenericException;
            }
            return ret;
        }

        /// <summary>
        /// Returns every collection of the customer in collectionZorder order, each with its
        /// recaps.
        /// </summary>
        internal Output<CollectionList> GetCollectionsByCustomerId(ulong customerId)
        {
            return GetCollections(customerId);
        }


        /// <summary>
        /// Writes the given zOrder to each listed collection, one UPDATE per item, with the
        /// customer id in the WHERE clause so only this customer's rows can change. The first
        /// failed command calls Commit(false) and returns SortFailed without touching the remaining
        /// items; once all succeed, Commit(true) runs. An empty list commits and returns Success.
        /// </summary>
        public ResultCode SortCollections(ulong customerId, List<CollectionSort> collectionList)
        {
            try
            {
                var sql = "UPDATE collections SET collectionZorder = @collectionZorder WHERE collectionId = @collectionId AND collectionCustomerId = @collectionCustomerId";
                var param = new List<MySqlParameter>();

                foreach (var item in collectionList)
                {
                    log.InfoFormat("CollectionEngine::SortCollections customer {0}, collection {1}, order {2}", customerId, item.collectionId, item.zOrder);
                    // Cleared on each pass so the three parameters belong to the current item
                    // only.
                    param.Clear();
                    param.Add(new MySqlParameter("@collectionZorder", item.zOrder));
                    param.Add(new MySqlParameter("@collectionId", item.collectionId));
                    param.Add(new MySqlParameter("@collectionCustomerId", customerId));

                    if (ExecuteCommand(sql, param.ToArray()) != ResultCode.Success)
                    {
                        ConnectionStringManager.Commit(false);
                        log.WarnFormat("CollectionEngine::SortCollections failed to sort collection {0}, order {1}", item.collectionId, item.zOrder);
                        return ResultCode.SortFailed;
                    }

                }

                ConnectionStringManager.Commit(true);
                return ResultCode.Success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CollectionEngine::SortCollections generic exception {0}, {1}", ex.HResult, ex.Message);
                return ResultCode.GenericException;
            }
        }

    }
}
