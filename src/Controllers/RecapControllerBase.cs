using Microsoft.AspNetCore.Mvc;
using recapweb.Interfaces;

namespace recapweb.Controllers
{
    /// <summary>
    /// Base of the API controllers: keeps the hosting environment and runs actions that answer a
    /// ServiceStatus.
    /// </summary>
    public abstract class RecapControllerBase : ControllerBase
    {
        private readonly ILoggerManager _log;
        protected readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;

        protected RecapControllerBase(ILoggerManager logger, Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment)
        {
            _log = logger;
            _hostingEnvironment = hostingEnvironment;
        }

        /// <summary>
        /// Whether customerId is the customer the caller's bearer token was issued to.
        /// </summary>
        protected bool IsTokenCustomer(ulong customerId) => User.FindFirst("customerId")?.Value == customerId.ToString();

        /// <summary>
        /// Runs the action: a result other than Success becomes a failed status with that code, an
        /// exception becomes GenericException.
        /// </summary>
        protected ServiceStatus ExecApi(Func<ResultCode> action, string operationName)
        {
            ServiceStatus ss = new ServiceStatus();
            try
            {
                ResultCode rc = action();
                if (rc != ResultCode.Success)
                {
                    ss.SetServiceStatus(false, rc);
                }
            }
            catch (Exception e)
            {
                _log.ErrorFormat("{0} failed. Rc: {1} - {2}", operationName, e.HResult, e.Message);
                ss.SetGenericException();
            }
            return ss;
        }
    }
}
