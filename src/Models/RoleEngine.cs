/*
 * Looks up one role by id in the roles table and returns it inside an Output with a ResultCode.
 * CustomerRoleHelper turns the reader row into a CustomerRole. Any exception is logged and
 * reported as GenericException instead of being thrown.
 */
using MySql.Data.MySqlClient;
using recapweb.Common;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models.DataBase;

namespace recapweb.Models
{
    /// <summary>
    /// Reads the roles table, which holds the roles of CustomerRoleId.
    /// </summary>
    public class RoleEngine : RecapwebDBEngine
    {
        private readonly ILoggerManager log;

        public RoleEngine(string connectionString, ILoggerManager logger, IConnectionStringManager connectionStringManager)
            : base(connectionString, logger, connectionStringManager)
        {
            log = logger;
        }

        /// <summary>
        /// An unknown role answers RoleNotFound with an empty CustomerRole in Data.
        /// </summary>
        public Output<CustomerRole> GetRole(ulong roleId)
        {
            Output<CustomerRole> output = new Output<CustomerRole>();
            try
            {
                log.InfoFormat("RoleEngine::GetRole roleId: {0}", roleId);
                // Set before the query so that an empty result, where Read returns false, keeps
                // RoleNotFound without a separate branch.
                output.ResultCode = ResultCode.RoleNotFound;
                using (MySqlDataReader rdr = GetDataFor("SELECT roleId, roleDescription FROM roles WHERE roleId = @roleId", new MySqlParameter("@roleId", roleId)))
                {
                    // Only the first row is read. Success is set only after the conversion, so a
                    // conversion error ends in GenericException.
                    if (rdr.Read())
                    {
                        output.Data = CustomerRoleHelper.ConvertFrom(rdr);
                        output.ResultCode = ResultCode.Success;
                    }
                    rdr.Close();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("RoleEngine::GetRole roleId: {0}, HR: {1}, Msg: {2}", roleId, ex.HResult, ex.Message);
                output.ResultCode = ResultCode.GenericException;
            }

            return output;
        }
    }
}
