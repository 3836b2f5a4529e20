using recapweb.Interfaces;

namespace recapweb.Models
{
    /// <summary>
    /// Recap operations used by ClipController through the interface.
    /// </summary>
    public interface IRecapEngine : IDisposable
    {
        ResultCode NotifyJaldeTroPublished(inNotifyJaldeTro input);
    }
}
