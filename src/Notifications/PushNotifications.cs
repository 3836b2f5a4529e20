/*
 * Sends push notifications through Firebase Cloud Messaging and hands out the OAuth access token
 * used for it. One service-account credential serves both GetAccessToken and SendPushNotification;
 * it is built lazily from the configured file and scoped to FCM messaging. One static HttpClient
 * carries every send. Each send fetches a token, then posts one JSON message per device token, one
 * after another, each with the same title, body and optional recap and clip ids.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using recapweb.Interfaces;
using recapweb.Models;

namespace recapweb.Notifications
{
    /// <summary>
    /// Firebase Cloud Messaging (HTTP v1): the access token comes from the service-account file
    /// ConfigurationSettings.FirebaseCredentialFile (a relative path is taken from the content root),
    /// the messages go to ConfigurationSettings.FirebaseSendUrl.
    /// </summary>
    public class PushNotifications : IPushNotifications
    {
        private const string MessagingScope = "https://www.googleapis.com/auth/firebase.messaging";
        /// <summary>
        /// Static so that every instance and every send reuse the same connections instead of
        /// creating a client per call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly ILoggerManager log;
        private readonly string _sendUrl;
        // Loaded on first use; the credential keeps its token until it expires.
        private readonly Lazy<GoogleCredential> _credential;

        public PushNotifications(IOptions<ConfigurationSettings> configurationSettings, ILoggerManager logger, IWebHostEnvironment hostingEnvironment)
        {
            log = logger;
            _sendUrl = configurationSettings.Value.FirebaseSendUrl;
            // Path.Combine returns the second path unchanged when it is absolute, so an absolute
            // FirebaseCredentialFile ignores the content root.
            string credentialFile = Path.Combine(hostingEnvironment.ContentRootPath, configurationSettings.Value.FirebaseCredentialFile);
            // PublicationOnly does not cache a failure. If the file is missing or invalid, the
            // exception reaches the caller and the next access tries again. Concurrent first calls
            // may each build a credential, but only one is kept.
            _credential = new Lazy<GoogleCredential>(
                () => CredentialFactory.FromFile<ServiceAccountCredential>(credentialFile).ToGoogleCredential().CreateScoped(MessagingScope),
                LazyThreadSafetyMode.PublicationOnly);
        }

        public string GetAccessToken()
        {
            log.InfoFormat("PushNotifications::GetAccessToken");
            // Blocks on the async token request, so the caller waits for any refresh the
            // credential performs.
            return ((ITokenAccess)_credential.Value).GetAccessTokenForRequestAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// One message per device token; failures are logged, never thrown (callers do not await).
        /// </summary>
        public async Task SendPushNotification(IEnumerable<string> deviceToken, string title, string body, ulong? recapId = null, ulong? clipId = null)
        {
            try
            {
                log.InfoFormat("PushNotifications::SendPushNotification title {0}, recap {1}, clip {2}", title, recapId, clipId);
                // Fetched once per call and reused for every device token in the loop.
                string accessToken = await ((ITokenAccess)_credential.Value).GetAccessTokenForRequestAsync();

                // Built once and shared by all messages. The ids go as strings, and the data key
                // is left out of the message when neither id is given.
                var data = new Dictionary<string, string>();
                if (recapId.HasValue)
                {
                    data["recapId"] = recapId.Value.ToString();
                }
                if (clipId.HasValue)
                {
                    data["clipId"] = clipId.Value.ToString();
                }

                foreach (string token in deviceToken)
                {
                    var message = new Dictionary<string, object>
                    {
                        ["token"] = token,
                        ["notification"] = new { title, body },
                    };
                    if (data.Count > 0)
                    {
                        message["data"] = data;
                    }

                    using (var request = new HttpRequestMessage(HttpMethod.Post, _sendUrl))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        // Wrapped as {"message": {...}}, the body shape of the FCM v1 send
                        // request. The anonymous notification object serializes to title and body
                        // fields.
                        request.Content = new StringContent(JsonSerializer.Serialize(new { message }), Encoding.UTF8, "application/json");

                        using (HttpResponseMessage response = await httpClient.SendAsync(request))
                        {
                            string answer = await response.Content.ReadAsStringAsync();
                            if (response.IsSuccessStatusCode)
                            {
                                log.InfoFormat("PushNotifications::SendPushNotification sent to {0}: {1}", token, answer);
                            }
                            else
                            {
                                // A rejected token is only logged and the loop goes on. An
                                // exception, such as a network error, leaves the try block and
                                // skips the remaining tokens.
                                log.WarnFormat("PushNotifications::SendPushNotification to {0} failed: {1} {2}", token, (int)response.StatusCode, answer);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("PushNotifications::SendPushNotification failed: {0}-{1}", ex.HResult, ex.Message);
            }
        }
    }
}
