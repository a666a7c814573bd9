/*
 * Builds and sends HTML report e-mails from a JSON template with the string keys from,
 * fromdisplay, subject and body and the arrays to, cc and bcc. UpdateEmailTemplate edits one key
 * of that JSON text, CreateReportEmailTemplate copies it into a ReportEmailTemplateInfo, and
 * CreateMailMessage turns it into a MailMessage that SendMail delivers through the given SMTP
 * host.
 */
using System;
using System.Net.Mail;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ralsalia.Management.Common;

namespace Web.Management.Core.Utils
{
    class ReportEmailUtil
    {
        /// <summary>
        /// Returns false only when sending throws SmtpException; any other exception from building
        /// or sending the message reaches the caller.
        /// </summary>
        public static bool SendMail(string host, String jsonString)
        {
            MailMessage mail = CreateMailMessage(jsonString);
            SmtpClient smtpClient = new SmtpClient();
            smtpClient.Host = host;
            try
            {
                smtpClient.Send(mail);
            }
            catch (SmtpException)
            {
                return false;
            }
            return true;
        }

        public static string UpdateEmailTemplate(string emailStr, string key, string value)
        {
            JObject ds = JObject.Parse(emailStr);
            // Recipient keys are recognised case-insensitively, but ds[key] looks the key up
            // exactly as given, so the JSON must already hold an array under that exact name.
            if (key.ToLower().Equals("to") || key.ToLower().Equals("cc") || key.ToLower().Equals("bcc"))
            {
                value = value.Trim();
                JArray receivers = (JArray)ds[key];
                receivers.RemoveAll();
                String[] receiverArray = value.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var e in receiverArray)
                {
                    receivers.Add(e.Trim());
                }
            }
            else
            {
                // Any other key is stored as a plain string, created if it is absent.
                ds[key] = value;
            }
            // Formatting.None gives compact single-line JSON.
            return ds.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads the same keys as CreateMailMessage but keeps the addresses as plain strings
        /// without parsing them.
        /// </summary>
        public static ReportEmailTemplateInfo CreateReportEmailTemplate(string jsonString)
        {
            JObject ds = JObject.Parse(jsonString);
            ReportEmailTemplateInfo template = new ReportEmailTemplateInfo();
            try
            {
                template.From = (string)ds["from"];
                template.FromDisplay = (string)ds["fromdisplay"];
                template.Subject = (string)ds["subject"];
                template.Body = (string)ds["body"];
                foreach (var e in ds["to"])
                {
                    string to = (string)e;
                    template.To.Add(to);
                }
                foreach (var e in ds["cc"])
                {
                    string cc = (string)e;
                    template.CC.Add(cc);
                }
                foreach (var e in ds["bcc"])
                {
                    string bcc = (string)e;
                    template.Bcc.Add(bcc);
                }
            }
            catch (SmtpException)
            {
                return null;
            }
            return template;
        }

        public static MailMessage CreateMailMessage(String jsonString)
        {
            JObject ds = JObject.Parse(jsonString);
            MailMessage mail = new MailMessage();
            try
            {
                // MailAddress parses each address here, so a malformed one throws FormatException
                // to the caller.
                mail.From = new MailAddress((string)ds["from"], (string)ds["fromdisplay"]);
                foreach (var e in ds["to"])
                {
                    string to = (string)e;
                    mail.To.Add(new MailAddress(to));
                }
                foreach (var e in ds["cc"])
                {
                    string cc = (string)e;
                    mail.CC.Add(new MailAddress(cc));
                }
                foreach (var e in ds["bcc"])
                {
                    string bcc = (string)e;
                    mail.Bcc.Add(new MailAddress(bcc));
                }
                mail.Subject = (string)ds["subject"];
                // Subject and body are encoded as UTF-8, and the body is sent as HTML.
                mail.SubjectEncoding = Encoding.UTF8;
                mail.Body = (string)ds["body"];
                mail.BodyEncoding = Encoding.UTF8;
                mail.IsBodyHtml = true;
            }
            catch (SmtpException)
            {
                return null;
            }
            return mail;
        }
    }
}
