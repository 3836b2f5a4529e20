using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using recapweb.Interfaces;
using recapweb.Models;

namespace recapweb.Helper
{
    /// <summary>
    /// Sends plain-text mails through the SMTP server named in SmtpSettings (no TLS, no login).
    /// </summary>
    public static class MailHelper
    {
        /// <summary>
        /// Returns true when the server accepted the mail; any failure is logged and gives false.
        /// </summary>
        public static bool SendMail(ILoggerManager log, SmtpSettings smtpSettings, string to, string body, string subject)
        {
            try
            {
                log.InfoFormat("MailHelper::SendMail to {0}, subject {1}", to, subject);

                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse(smtpSettings.From));
                message.To.Add(MailboxAddress.Parse(to));
                message.Subject = subject;
                message.Body = new TextPart("plain") { Text = body };

                using (var client = new SmtpClient())
                {
                    client.Connect(smtpSettings.Host, smtpSettings.Port, SecureSocketOptions.None);
                    client.Send(message);
                    client.Disconnect(true);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("MailHelper::SendMail to {0} failed: {1}-{2}", to, ex.HResult, ex.Message);
                return false;
            }
        }
    }
}
