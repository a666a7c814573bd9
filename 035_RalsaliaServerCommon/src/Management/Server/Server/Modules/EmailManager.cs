using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The SMTP settings the management server sends its mail with are configuration parameters
    /// (ConfigParameter.EmailSettings*), read from the database; mail goes out through the
    /// EmailSender with them.
    /// </summary>
    public class EmailManager : IEmailManager
    {
        private readonly IStorage storage;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly IEmailSender emailSender;

        public EmailManager(IStorage storage, IManagementStorageOperations managementStorageOperations, IEmailSender emailSender)
        {
            this.storage = storage;
            this.managementStorageOperations = managementStorageOperations;
            this.emailSender = emailSender;
        }

        /// <summary>
        /// Settings never stored read as disabled, port 0 and empty texts as null.
        /// </summary>
        public EmailSettingInfo GetEmailSettingInfo()
        {
            Dictionary<string, string> config = storage.RunQuery(s => managementStorageOperations.GetConfigParams(s));
            int port;
            bool flag;
            return new EmailSettingInfo
                {
                    EmailSettingEnabled = bool.TryParse(Value(config, ConfigParameter.EmailSettingsEnabled), out flag) && flag,
                    SmtpHost = Value(config, ConfigParameter.EmailSettingsSmtpHost),
                    SmtpPort = int.TryParse(Value(config, ConfigParameter.EmailSettingsSmtpPort), out port) ? port : 0,
                    Smtps = bool.TryParse(Value(config, ConfigParameter.EmailSettingsSmtps), out flag) && flag,
                    From = Value(config, ConfigParameter.EmailSettingsFrom),
                    Sender = Value(config, ConfigParameter.EmailSettingsSender),
                    Password = Value(config, ConfigParameter.EmailSettingsPassword)
                };
        }

        private static string Value(IDictionary<string, string> config, string key)
        {
            string value;
            return config.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : null;
        }

        /// <summary>
        /// One entry per setting; an empty text gives null, which the caller takes as "remove the
        /// stored value".
        /// </summary>
        public Dictionary<string, string> ToEmailSettingConfig(EmailSettingInfo info)
        {
            return new Dictionary<string, string>
                {
                    { ConfigParameter.EmailSettingsEnabled, info.EmailSettingEnabled.ToString() },
                    { ConfigParameter.EmailSettingsSmtpHost, NullIfEmpty(info.SmtpHost) },
                    { ConfigParameter.EmailSettingsSmtpPort, info.SmtpPort.ToString(CultureInfo.InvariantCulture) },
                    { ConfigParameter.EmailSettingsSmtps, info.Smtps.ToString() },
                    { ConfigParameter.EmailSettingsFrom, NullIfEmpty(info.From) },
                    { ConfigParameter.EmailSettingsSender, NullIfEmpty(info.Sender) },
                    { ConfigParameter.EmailSettingsPassword, NullIfEmpty(info.Password) }
                };
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Without settings given, the stored ones are used; disabled settings send nothing.
        /// </summary>
        public void Send(MailMessage message, EmailSettingInfo info = null)
        {
            emailSender.Send(info ?? GetEmailSettingInfo(), message);
        }
    }
}
