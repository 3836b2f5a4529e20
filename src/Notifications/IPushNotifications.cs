/*
 * Sends one notification to many device tokens, optionally tagged with recap and clip identifiers.
 */
namespace recapweb.Notifications
{
    public interface IPushNotifications
    {
        Task SendPushNotification(IEnumerable<string> deviceToken, string title, string body, ulong? recapId = null, ulong? clipId = null);

        string GetAccessToken();
    }
}
