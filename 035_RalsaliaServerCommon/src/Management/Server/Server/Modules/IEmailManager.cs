/*
 * Contract for reading email settings, turning them into string key-value configuration, and
 * sending a MailMessage. The settings argument of Send defaults to null.
 */
using System.Collections.Generic;
using System.Net.Mail;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IEmailManager
    {
        EmailSettingInfo GetEmailSettingInfo();
        Dictionary<string, string> ToEmailSettingConfig(EmailSettingInfo info);
        void Send(MailMessage message, EmailSettingInfo info = null);
    }
}
