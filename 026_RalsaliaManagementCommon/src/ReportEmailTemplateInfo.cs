/*
 * Holds the addressing, subject and HTML body of a report email as a data contract and turns them
 * into a System.Net.Mail message on request. The constructor gives the recipient lists empty
 * instances, yet GetMailMessage still checks each for null because the setters accept null. Any
 * failure while building yields null instead of a partial message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Text;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class ReportEmailTemplateInfo
    {
        public ReportEmailTemplateInfo()
        {
            To = new List<string>();
            CC = new List<string>();
            Bcc = new List<string>();
        }

        [DataMember]
        public string From { get; set; }

        [DataMember]
        public string FromDisplay { get; set; }

        [DataMember]
        public List<string> To { get; set; }

        [DataMember]
        public List<string> CC { get; set; }

        [DataMember]
        public List<string> Bcc { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Body { get; set; }

        public MailMessage GetMailMessage()
        {
            // prepare message 
            var message = new MailMessage();
            try
            {
                // set from
                if (!String.IsNullOrEmpty(From))
                {
                  // Skipped when From is null or empty, which leaves the sender unset; a malformed
                  // address throws and makes the whole method return null.
                  message.From = new MailAddress(From, FromDisplay);
                }

                // set to recipients 
                if (To != null && To.Any())
                {
                    foreach (var address in To)
                    {
                        // A single malformed address in any list throws here, which drops every
                        // recipient and returns null.
                        message.To.Add(new MailAddress(address));
                    }
                }

                // set cc recipients 
                if (CC != null && CC.Any())
                {
                    foreach (var address in CC)
                    {
                        message.CC.Add(new MailAddress(address));
                    }
                }

                // set bcc recipients 
                if (Bcc != null && Bcc.Any())
                {
                    foreach (var address in Bcc)
                    {
                        message.Bcc.Add(new MailAddress(address));
                    }
                }

                message.Subject = Subject;
                // Subject and body go out as UTF-8, and the body is always marked as HTML, so
                // plain text is rendered as HTML.
                message.SubjectEncoding = Encoding.UTF8;
                message.Body = Body;
                message.BodyEncoding = Encoding.UTF8;
                message.IsBodyHtml = true;
            }
            catch (Exception)
            {
                // The caller gets either a complete message, which it then owns and disposes, or
                // null.
                return null;
            }

            return message;
        }
    }
}
