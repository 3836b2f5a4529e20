/*
 * Base for data-access classes. It logs each SQL text and sends it through an
 * IConnectionStringManager, which supplies commands on its single shared connection. The helpers
 * turn database exceptions into logged warnings and return null, default or GenericException, so
 * callers never see them thrown. Results come back as a reader, a scalar, a status code or a
 * parsed id.
 */
using MySql.Data.MySqlClient;
using System;
using System.Linq;

namespace recapweb.Models.DataBase
{
    /// <summary>
    /// Disposing this object disposes the connection manager that was passed in.
    /// </summary>
    public class RecapwebDBEngine : IDisposable
    {
        protected IConnectionStringManager ConnectionStringManager { get; private set; }

        private Interfaces.ILoggerManager log = null;

        /// <summary>
        /// connectionString goes only to the manager.
        /// </summary>
        public RecapwebDBEngine(string connectionString, Interfaces.ILoggerManager logger, IConnectionStringManager connectionStringManager)
        {

            // The manager is stored and initialized here, so derived classes can issue commands
            // right away.
            ConnectionStringManager = connectionStringManager;
            this.log = logger;
            ConnectionStringManager.Initialize(connectionString, logger);
        }




        /// <summary>
        /// Returns an open reader, which the caller must read and dispose. Any failure is logged
        /// and null comes back, so callers must check for null.
        /// </summary>
        protected MySqlDataReader? GetDataFor(string sql, params MySqlParameter[] param)
        {
            try
            {
                // Only parameter names are logged, never their values. A null array logs an empty
                // string.
                string paramNames = null == param ? "" : string.Join(", ", param.Select(p => p?.ParameterName));
                log.InfoFormat("RecapwebDBEngine::GetDataFor SQL: {0}, params: {1}", sql, paramNames);
                MySqlCommand sqlCom = ConnectionStringManager.GetCommand(sql);
                if (null != param)
                {
                    sqlCom.Parameters.AddRange(param);
                }

                // Both the command and the reader are left open here; the reader keeps the shared
                // connection busy until it is closed.
                return sqlCom.ExecuteReader();
            }
            catch (Exception ex)
            {
                log.WarnFormat("RecapwebDBEngine::GetDataFor failed. Rc: {0} - {1}", ex.HResult, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Any failure returns default(T), which is 0 for numeric T. That includes a null or DBNull
        /// result that can't be cast to a value-type T, so a failure and a real zero look the same.
        /// </summary>
        protected T? ExecuteScalar<T>(string sql, params MySqlParameter[] param)
        {
            try
            {
                log.InfoFormat("ExecuteScalar::GetDataFor: SQL: {0}", sql);
                MySqlCommand sqlCom = ConnectionStringManager.GetCommand(sql);
                if (null != param)
                {
                    sqlCom.Parameters.AddRange(param);
                }

                // This is a direct cast, not a conversion: a MySQL BIGINT comes back as long, so T
                // must match that exact type, and asking for int throws and gives default.
                return (T)sqlCom.ExecuteScalar();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Errore imprevisto");
            }

            return default(T);
        }



        /// <summary>
        /// Returns Success whenever the statement runs, even if it changes no rows; only an
        /// exception yields GenericException.
        /// </summary>
        protected Interfaces.ResultCode ExecuteCommand(string sql, params MySqlParameter[] param)
        {
            try
            {
                log.InfoFormat("RecapwebDBEngine::ExecuteCommand: SQL: {0}", sql);

                using (MySqlCommand sqlCom = ConnectionStringManager.GetCommand(sql))
                {
                    if (null != param)
                    {
                        sqlCom.Parameters.AddRange(param);
                    }

                    int affectedRows = sqlCom.ExecuteNonQuery();
                    // Zero rows is only logged, not reported, so a caller can't tell "no match"
                    // from success by the return value.
                    if (affectedRows == 0)
                    {
                        log.InfoFormat("ExecuteCommand: Not affected rows.");
                    }

                    log.InfoFormat("RecapwebDBEngine::::ExecuteCommand: affected rows {0}.", affectedRows);

                    return Interfaces.ResultCode.Success;
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("RecapwebDBEngine::ExecuteCommand failed. Rc: {0} - {1}", ex.HResult, ex.Message);

                return Interfaces.ResultCode.GenericException;
            }
        }

        /// <summary>
        /// The SQL itself must return the new id as its scalar result. The value is parsed through
        /// its string form: 42 gives "42" and then 42UL. A null result or an unparsable value such
        /// as -1 gives null.
        /// </summary>
        protected ulong? ExecuteInsertGetLastId(string sql, params MySqlParameter[] param)
        {
            try
            {
                log.InfoFormat("RecapwebDBEngine::ExecuteInsertGetLastId: SQL: {0}", sql);

                using (MySqlCommand sqlCom = ConnectionStringManager.GetCommand(sql))
                {
                    sqlCom.Parameters.AddRange(param);
                    // Unlike the other helpers, there is no null check on param before AddRange.
                    object? lastInsertId_o = sqlCom.ExecuteScalar();

                    // A null scalar becomes the text "null", which fails to parse, so the method
                    // returns null.
                    var lastInsertId = lastInsertId_o != null ? lastInsertId_o.ToString() : "null";
                    log.InfoFormat("RecapwebDBEngine::ExecuteInsertGetLastId: LastId: {0} ", lastInsertId);

                    ulong parsed;
                    if(ulong.TryParse(lastInsertId, out parsed))
                        return parsed;

                    return null;
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("RecapwebDBEngine::ExecuteInsertGetLastId failed. Rc: {0} - {1}", ex.HResult, ex.Message);
            }

            return null;
        }



        /// <summary>
        /// Libero le risorse
        /// </summary>
        public void Dispose()
        {
            // Disposes only the manager, which closes the connection and any pending transaction.
            ConnectionStringManager.Dispose();
        }

        protected virtual void OnDispose()
        {
        }
    }
}
