/*
 * Builds a plain-text message from an EmailServer's settings and sends it with SmtpClient. A bad
 * address becomes InvalidAddress and an SMTP failure becomes SendFailed.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace MelviRix.LibMailSender
{
    /// <summary>
    /// Sends plain-text mails through an SMTP server (System.Net.Mail)
    /// </summary>
    public static class MailSender
    {
        /// <summary>
        /// Milliseconds to wait for the SMTP server
        /// </summary>
        public const int Timeout = 30000;

        /// <summary>
        /// Sends the mail to the addresses in sendTo (separated by ',' or ';')
        /// </summary>
        public static EmailCode Send(EmailServer server, string sendTo, string subject, string body)
        {
            // Checked first, so no message is built when there is no server to send to.
            if (string.IsNullOrEmpty(server.Host))
            {
                return EmailCode.InvalidAddress;
            }

            MailMessage message;
            try
            {
                // An empty or malformed sender or recipient list throws here; null is turned into
                // "" so that it too ends as InvalidAddress.
                message = new MailMessage() { From = new MailAddress(server.From ?? ""), Subject = subject, Body = body };
                // Add splits only on commas, so "one;two" becomes "one,two", which gives two
                // recipients.
                message.To.Add((sendTo ?? "").Replace(';', ','));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                return EmailCode.InvalidAddress;
            }

            using (message)
            using (SmtpClient client = new SmtpClient(server.Host, server.Port) { EnableSsl = server.EnableSsl, Timeout = Timeout })
            {
                // With no user name, no credentials are set.
                if (!string.IsNullOrEmpty(server.UserName))
                {
                    client.Credentials = new NetworkCredential(server.UserName, server.Password);
                }
                try
                {
                    client.Send(message);
                    return EmailCode.NoError;
                }
                catch (SmtpException)
                {
                    // Only SmtpException is mapped; other exceptions from Send reach the caller,
                    // and both objects are still disposed.
                    return EmailCode.SendFailed;
                }
            }
        }
    }
}
