/*
 * Owns one MySQL connection and at most one transaction for its user. The connection string and
 * logger are set by Initialize, and the connection is opened lazily the first time GetCommand asks
 * for it. BeginTransaction, Commit and Dispose share the _transaction field, so every command from
 * GetCommand runs on the same connection that any pending transaction lives on. Initialize must
 * come before GetCommand or BeginTransaction, since both read _connectionString and log.
 */
using MySql.Data.MySqlClient;
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    /// <summary>
    /// Disposable so the connection and any open transaction can be released together.
    /// </summary>
    public class ConnectionStringManager : IConnectionStringManager, System.IDisposable
    {
        private MySqlConnection _connection = null;
        private MySqlTransaction _transaction = null;
        private ILoggerManager log = null;
        private string _connectionString;
        /// <summary>
        /// Only stores its values; no connection is opened here.
        /// </summary>
        public void Initialize(string connectionString, ILoggerManager logger)
        {

            _connectionString = connectionString;
            log = logger;

        }

        /// <summary>
        /// Opens on first use. If a connection exists but is not Open (closed or broken), it is
        /// disposed, which also drops any pending transaction, and then a new one is opened.
        /// </summary>
        private MySqlConnection GetConnection()
        {
            if (null == _connection)
            {
                Open();
            }
            else if (_connection.State != System.Data.ConnectionState.Open)
            {
                log.Info("Apertura connessione forzata");
                Dispose();
                Open();
            }

            return _connection;
        }

        public MySqlCommand GetCommand(string commandText)
        {
            return new MySqlCommand(commandText, GetConnection());
        }

        /// <summary>
        /// On failure the exception is logged and false is returned, while _connection keeps the
        /// new, unopened object.
        /// </summary>
        private bool Open()
        {
            try
            {
                _connection = new MySqlConnection(_connectionString);
                _connection.Open();
                return true;
            }
            catch (System.Exception e)
            {
                log.Error(e, "Errore durante il tentativo di apertura della connessione");
            }
            return false;
        }

        /// <summary>
        /// A transaction already pending is rolled back before the new one starts, so only one is
        /// ever held. Any exception, including one from that rollback, is logged and reported as
        /// GenericException.
        /// </summary>
        public ResultCode BeginTransaction()
        {
            try
            {
                // The old transaction's work is discarded here, not committed.
                if (_transaction != null)
                {
                    _transaction.Rollback();
                }

                this._transaction = this.GetConnection().BeginTransaction();
                return ResultCode.Success;
            }
            catch (Exception exception)
            {
                this.log.WarnFormat("InitTransaction - Eccezzione generica. HR {0} - {1}", exception.HResult, exception.Message);
                return ResultCode.GenericException;
            }
        }

        /// <summary>
        /// Passing false rolls back instead; with no transaction pending this does nothing. A
        /// failed commit is thrown to the caller; the transaction is cleared either way.
        /// </summary>
        public void Commit(bool bCommit = true)
        {
            try
            {
                if (null == this._transaction)
                    return;
                if (bCommit)
                    this._transaction.Commit();
                else
                    this._transaction.Rollback();
            }
            catch (Exception exception)
            {
                this.log.WarnFormat("Commit - Eccezione generica. HR {0} - {1}", exception.HResult, exception.Message);
                if (bCommit)
                    throw;
            }
            finally
            {
                this._transaction?.Dispose();
                this._transaction = null;
            }
        }

        /// <summary>
        /// Libero le risorse
        /// </summary>
        public void Dispose()
        {
            // The transaction is released before the connection that it belongs to. Both fields
            // are set to null, so a later GetCommand opens a fresh connection.
            if (null != _transaction)
            {
                _transaction.Dispose();
                _transaction = null;
            }

            if (null != _connection)
            {
                // Close is called only on an open connection; Dispose runs in either case.
                if (_connection.State == System.Data.ConnectionState.Open)
                {
                    _connection.Close();
                }

                _connection.Dispose();
                _connection = null;
            }
        }
    }
}
