/*
 * Sends a MailMessage over SMTP with the host, port, SSL flag, sender and credentials taken from
 * EmailSettingInfo, either blocking or asynchronously. A null or disabled setting skips sending
 * and only logs. Every path funnels through InternalSend. In the blocking path, success is logged
 * and any failure is logged and rethrown to the caller. In the async path, the completion handler
 * logs the outcome and disposes the message.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    public class EmailSender : IEmailSender
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(EmailSender));

        public void Send(EmailSettingInfo info, MailMessage message, int? timeout)
        {
            InternalSend(message, info, true, timeout);
        }

        public void Send(EmailSettingInfo info, MailMessage message)
        {
            InternalSend(message, info, true, null);
        }

        public void SendAsync(EmailSettingInfo info, MailMessage message)
        {
            InternalSend(message, info, false, null);
        }

        private void InternalSend(MailMessage message, EmailSettingInfo info, bool sync, int? timeout)
        {
            // Returns before the message is touched, so its From stays unset and it is not
            // disposed.
            if (info == null || !info.EmailSettingEnabled)
            {
                logger.Debug("Email setting is disabled, nothing is sent.");
                return;
            }

            string desc = GetMailDesc(message);
            SmtpClient client = new SmtpClient();
            logger.Debug("Start to send mail " + desc);
            try
            {
                // A sender the caller already set wins; the settings' From is used only as a
                // fallback, and an invalid address throws FormatException, which the catch below
                // logs and rethrows.
                if (message.From == null)
                {
                    message.From = new MailAddress(info.From);
                }

                client.Host = info.SmtpHost;
                client.Port = info.SmtpPort;
                client.EnableSsl = info.Smtps;
                // Credentials are attached only together with SSL; without SSL, the client keeps
                // its default credentials.
                if (info.Smtps)
                {
                    NetworkCredential credentials = new NetworkCredential(info.Sender, info.Password);

                    client.Credentials = credentials;
                }

                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                // Applied only when a timeout is given, in milliseconds as SmtpClient.Timeout
                // expects; otherwise the client's default stays. Only the blocking overload passes
                // a value.
                if (timeout != null)
                {
                    client.Timeout = (int)timeout;
                }

                if (sync)
                {
                    client.SendCompleted += SendCompletedCallback;
                    client.Send(message);
                    // SendCompleted is raised for SendAsync, so the blocking path logs its own
                    // success by calling the three-argument overload directly. Here the message
                    // stays the caller's to dispose.
                    SendCompletedCallback(client, message, null);
                }
                else
                {
                    client.SendCompleted += SendCompletedCallback;
                    client.SendAsync(message, message);
                }
            }
            catch (Exception e)
            {
                // Catches failures from the blocking send and from setup in both modes; the
                // overload logs the exception and throws it again to the caller.
                SendCompletedCallback(client, message, e);
            }
        }

        private void SendCompletedCallback(object sender, MailMessage message, Exception e)
        {
            string desc = GetMailDesc(message);

            if (e == null)
            {
                logger.Debug("The email " + desc + " is sent");
            }
            else
            {
                logger.Warn("The email " + desc + " meet error " + e);
                throw e;
            }
        }

        /// <summary>
        /// Handles async completion: UserState is the message passed as the token to SendAsync.
        /// Cancellation, error and success are logged at different levels, and the message is
        /// disposed in all three cases.
        /// </summary>
        private void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            MailMessage message = (MailMessage) e.UserState;
            string desc = GetMailDesc(message);

            if (e.Cancelled)
            {
                logger.Info("The email " + desc + " is cancelled.");
            }
            else if (e.Error != null)
            {
                logger.Warn("The email " + desc + " meet error " + e.Error);
            }
            else
            {
                logger.Debug("The email " + desc + " is sent");
            }

            message.Dispose();
        }

        private string GetMailDesc(MailMessage message)
        {
            return "\"" + message.Subject + "\"";
        }
    }
}
