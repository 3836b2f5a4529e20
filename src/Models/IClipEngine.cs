/*
 * Contract for clip reads and a clip file update; the reads answer an Output whose ResultCode
 * carries failure. Being IDisposable, an engine can be released with using, as RecapEngine does
 * with ClipEngine.
 */
using recapweb.Common;
using recapweb.Interfaces;
using recapweb.Models.DataBase;

namespace recapweb.Models
{
    /// <summary>
    /// Clip operations used by ClipController through the interface.
    /// </summary>
    public interface IClipEngine : IDisposable
    {
        Output<ClipList> GetListByFilter(ClipFilter clipFilter);
        Output<ClipInfo> GetClipData(ulong clipId, ulong recapid);
        ulong? GetClipOwner(Clip theClip);
        Output<ClipList> GetClipFollowed(ulong customerId);
        Output<ClipList> GetClipFavorite(ulong customerId);
        ResultCode UpdateClip(ulong clipId, string clipFile);
    }
}
