using recapweb.Interfaces;

namespace recapweb.Models
{
    /// <summary>
    /// Base of the answers that carry a service status beside their data.
    /// </summary>
    public class Response
    {
        public ServiceStatus ss { get; set; }

        public Response()
        {
            ss = new ServiceStatus();
        }
    }
}
