using System;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Sends domain event log entries, picking the domain or workgroup code and message from
    /// isDomain.
    /// </summary>
    public class DomainLogUtils
    {
        private bool isDomain;
        private string domainName;
        /// <summary>
        /// Settable so the OU shown in later entries can differ from the one given at construction.
        /// </summary>
        public string AccountOu { get; set; }

        public DomainLogUtils(bool isDomain, string domainName, string accountOu)
        {
            this.isDomain = isDomain;
            this.domainName = domainName;
            AccountOu = accountOu;
        }

        public void SendWarningLog(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, uint code)
        {
            SendLogWithCode(domainCode, workgroupCode, code, EventLogEntryType.Warning);
        }

        public void SendInfoLog(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, uint code)
        {
            SendLogWithCode(domainCode, workgroupCode, code, EventLogEntryType.Information);
        }

        public void SendLogWithCode(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, uint code, EventLogEntryType entryType)
        {
            // In the workgroup form domainName is written as the workgroup name and the OU is left
            // out.
            T.Self.GetEventLogger().Log(entryType, EventCodes.Domain,
                isDomain ? domainCode : workgroupCode,
                isDomain
                    ? String.Format("Domain: {0}, OU: {1}, Error: {2}", domainName, AccountOu, code)
                    : String.Format("Workgroup: {0}, Error: {1}", domainName, code));
        }

        public void SendLogWithMessage(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, string message, EventLogEntryType entryType)
        {
            T.Self.GetEventLogger().Log(entryType, EventCodes.Domain,
                isDomain ? domainCode : workgroupCode,
                isDomain
                    ? String.Format("Domain: {0}, OU: {1}, Error: {2}", domainName, AccountOu, message)
                    : String.Format("Workgroup: {0}, Error: {1}", domainName, message));
        }

        /// <summary>
        /// The first parameter is the domain code despite its name.
        /// </summary>
        public void SendInfoLogNoCode(EventCodes.MinorCode domainName, EventCodes.MinorCode workgroupCode)
        {
            SendLogNoCode(domainName, workgroupCode, EventLogEntryType.Information);
        }

        public void SendWarningLogNoCode(EventCodes.MinorCode domainName, EventCodes.MinorCode workgroupCode)
        {
            SendLogNoCode(domainName, workgroupCode, EventLogEntryType.Warning);
        }

        public void SendLogNoCode(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, EventLogEntryType entryType)
        {
            T.Self.GetEventLogger().Log(entryType, EventCodes.Domain,
                isDomain ? domainCode : workgroupCode,
                isDomain
                    ? String.Format("Domain: {0}, OU: {1}", domainName, AccountOu)
                    : String.Format("Workgroup: {0}", domainName));
        }

        #region Log Calls

        public void LogSuccess()
        {
            SendInfoLogNoCode(EventCodes.DomainRehabCompleted, EventCodes.WorkgroupRehabCompleted);
        }

        public void LogSuccessAlreadyJoined()
        {
            SendInfoLogNoCode(EventCodes.DomainRehabAlreadyJoined, EventCodes.WorkgroupRehabAlreadyJoined);
        }

        public void LogNonRetriableError(uint result)
        {
            SendWarningLog(EventCodes.DomainRehabNonRetriableError, EventCodes.WorkgroupRehabNonRetriableError, result);
        }

        public void LogNonRetriableErrorRejected()
        {
            // Uses a fixed text instead of a numeric result code.
            SendLogWithMessage(EventCodes.DomainRehabNonRetriableError, EventCodes.WorkgroupRehabNonRetriableError, "Rejected", EventLogEntryType.Warning);
        }

        public void LogRetriableError(uint result)
        {
            // Retriable errors are logged as information, non-retriable ones and give-ups as
            // warnings.
            SendInfoLog(EventCodes.DomainRehabRetriableError, EventCodes.WorkgroupRehabRetriableError, result);
        }

        public void LogFailedToUnjoin(uint code)
        {
            SendWarningLog(EventCodes.DomainRehabFailedUnjoin, EventCodes.WorkgroupRehabFailedUnjoin, code);
        }

        public void LogNoMoreRetries()
        {
            SendWarningLogNoCode(EventCodes.DomainRehabCanceledNoMoreRetries, EventCodes.WorkgroupRehabCanceledNoMoreRetries);
        }

        #endregion
    }
}
