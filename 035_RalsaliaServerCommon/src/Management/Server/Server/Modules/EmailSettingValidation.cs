using System;
using System.Collections.Generic;
using System.Net.Mail;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Checks SMTP settings before they are saved: the host and the addresses must be well formed,
    /// then a test mail is sent from the From address to itself with the settings, and the SMTP
    /// server's answer tells which part is wrong. Disabled settings are not checked.
    /// </summary>
    public class EmailSettingValidation : IEmailSettingValidation
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(EmailSettingValidation));

        private readonly IEmailManager emailManager;

        public EmailSettingValidation(IEmailManager emailManager)
        {
            this.emailManager = emailManager;
        }

        public IList<ValidationProblem> ValidateEmailSetting(EmailSettingInfo info)
        {
            var problems = new List<ValidationProblem>();
            if (info == null || !info.EmailSettingEnabled)
            {
                return problems;
            }
            if (string.IsNullOrEmpty(info.SmtpHost) || Uri.CheckHostName(info.SmtpHost) == UriHostNameType.Unknown || info.SmtpPort <= 0 || info.SmtpPort > 65535)
            {
                problems.Add(Problem(ValidationProblemCode.EmailSettingInvalidSmtpHost, "InvalidEmailSetting"));
                return problems;
            }
            if (!IsAddress(info.From) || (info.Smtps && !string.IsNullOrEmpty(info.Sender) && !IsAddress(info.Sender)))
            {
                problems.Add(Problem(ValidationProblemCode.EmailSettingInvalidEmailAddress, "InvalidEmailSetting"));
                return problems;
            }
            try
            {
                using (var message = new MailMessage(info.From, info.From, "Email settings test", "The management server can send mail with these settings."))
                {
                    emailManager.Send(message, info);
                }
            }
            catch (SmtpException ex)
            {
                logger.Info("The test mail was not sent", ex);
                problems.Add(FromSmtpStatus(ex));
            }
            return problems;
        }

        private static ValidationProblem FromSmtpStatus(SmtpException ex)
        {
            switch (ex.StatusCode)
            {
                case SmtpStatusCode.MailboxUnavailable:
                case SmtpStatusCode.MailboxNameNotAllowed:
                case SmtpStatusCode.UserNotLocalTryAlternatePath:
                case SmtpStatusCode.UserNotLocalWillForward:
                    return Problem(ValidationProblemCode.EmailSettingInvalidEmailAddress, "MailboxUnavailable");
                case SmtpStatusCode.ClientNotPermitted:
                case SmtpStatusCode.MustIssueStartTlsFirst:
                    return Problem(ValidationProblemCode.EmailSettingAuthenticationFailed, "UnauthenticatedSender");
                case SmtpStatusCode.GeneralFailure:
                case SmtpStatusCode.ServiceNotAvailable:
                    return Problem(ValidationProblemCode.EmailSettingSmtpConnectionFailed, "EmailHostUnReachable");
                default:
                    // The SMTP server answered, and refused: what remains is the sender's credentials.
                    return Problem(ValidationProblemCode.EmailSettingAuthenticationFailed, "UnauthenticatedSender");
            }
        }

        private static bool IsAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }
            try
            {
                return new MailAddress(address).Address == address.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static ValidationProblem Problem(ValidationProblemCode code, string resource)
        {
            return new ValidationProblem
                {
                    Code = code,
                    Blocking = true,
                    TitleKey = resource + "Description",
                    ErrorKey = resource + "Resolution"
                };
        }
    }
}
