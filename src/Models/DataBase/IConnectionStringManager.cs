/*
 * MySQL access wrapper. Initialize it with a connection string and logger first. Then build
 * commands, optionally inside a transaction that Commit ends, with Commit(true) as the default.
 */
using MySql.Data.MySqlClient;
using recapweb.Interfaces;

namespace recapweb.Models.DataBase
{
    public interface IConnectionStringManager : IDisposable
    {
        MySqlCommand GetCommand(string commandText);

        ResultCode BeginTransaction();

        void Commit(bool bCommit = true);

        void Initialize(string connectionString, ILoggerManager logger);
    }
}
