namespace recapweb.Models
{
    /// <summary>
    /// Section ConnectionStrings of appsettings.json.
    /// </summary>
    public class ConnectionStrings
    {
        public string DefaultConnection { get; set; }
    }

    /// <summary>
    /// Section ConfigurationSettings of appsettings.json.
    /// </summary>
    public class ConfigurationSettings
    {
        public int BlockedRole { get; set; }
        public int DefaultStatus { get; set; }
        public bool DisableSMID { get; set; }
        public int MaxClipAllowedForRecap { get; set; }
        public int MaxPasswordRetry { get; set; }
        /// <summary>
        /// Minutes.
        /// </summary>
        public int RetryWaitTime { get; set; }
        public string RootFolder { get; set; }
        public string TempFolder { get; set; }
        public string WebPath { get; set; }
        /// <summary>
        /// Key of SmidEncoder.
        /// </summary>
        public string SmidKey { get; set; }
        /// <summary>
        /// Path of the Firebase service-account json.
        /// </summary>
        public string FirebaseCredentialFile { get; set; }
        /// <summary>
        /// FCM v1 send URL.
        /// </summary>
        public string FirebaseSendUrl { get; set; }
    }

    /// <summary>
    /// Section SmtpSettings of appsettings.json.
    /// </summary>
    public class SmtpSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string From { get; set; }
    }

    /// <summary>
    /// Section Jwt of appsettings.json.
    /// </summary>
    public class Jwt
    {
        public string Subject { get; set; }
        public string key { get; set; }
        public string Issuer { get; set; }
        public string ClientId { get; set; }
    }
}
