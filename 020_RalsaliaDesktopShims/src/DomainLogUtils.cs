/*
 * Formats join-domain events and writes them to the event logger, choosing between a domain and a
 * workgroup event code from the isDomain flag given at construction. All Send methods share one
 * pattern: major code JOIN_DOMAIN, a minor code chosen by isDomain, and a message naming the
 * domain and OU or only the workgroup. A numeric code or a text may follow "Error:". The methods
 * in the Log Calls region fix the code pair and the level for each join outcome.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class DomainLogUtils
    {
        private bool isDomain;
        /// <summary>
        /// Holds the workgroup name when isDomain is false.
        /// </summary>
        private string domainName;
        /// <summary>
        /// Can be null; String.Format renders a null OU as an empty string, so "OU: " is logged
        /// with nothing after it.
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

        /// <summary>
        /// Example: with isDomain false, domainName "WG" and code 5, the message is "Workgroup: WG,
        /// Error: 5", logged under workgroupCode.
        /// </summary>
        public void SendLogWithCode(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, uint code, EventLogEntryType entryType)
        {
            T.Self.GetEventLogger().Log(entryType, EventCodes.MajorCode.JOIN_DOMAIN,
                isDomain ? domainCode : workgroupCode,
                isDomain
                    ? String.Format("Domain: {0}, OU: {1}, Error: {2}", domainName, AccountOu, code)
                    : String.Format("Workgroup: {0}, Error: {1}", domainName, code));
        }

        public void SendLogWithMessage(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, string message, EventLogEntryType entryType)
        {
            T.Self.GetEventLogger().Log(entryType, EventCodes.MajorCode.JOIN_DOMAIN,
                isDomain ? domainCode : workgroupCode,
                isDomain
                    ? String.Format("Domain: {0}, OU: {1}, Error: {2}", domainName, AccountOu, message)
                    : String.Format("Workgroup: {0}, Error: {1}", domainName, message));
        }

        /// <summary>
        /// The parameter named domainName is the domain event code, not the field of the same name.
        /// </summary>
        public void SendInfoLogNoCode(EventCodes.MinorCode domainName, EventCodes.MinorCode workgroupCode)
        {
            SendLogNoCode(domainName, workgroupCode, EventLogEntryType.Information);
        }

        public void SendWarningLogNoCode(EventCodes.MinorCode domainName, EventCodes.MinorCode workgroupCode)
        {
            SendLogNoCode(domainName, workgroupCode, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Same message shape as the other Send methods, without the "Error:" part.
        /// </summary>
        public void SendLogNoCode(EventCodes.MinorCode domainCode, EventCodes.MinorCode workgroupCode, EventLogEntryType entryType)
        {
            T.Self.GetEventLogger().Log(entryType, EventCodes.MajorCode.JOIN_DOMAIN,
                isDomain ? domainCode : workgroupCode,
                isDomain
                    ? String.Format("Domain: {0}, OU: {1}", domainName, AccountOu)
                    : String.Format("Workgroup: {0}", domainName));
        }

        #region Log Calls

        public void LogSuccess()
        {
            SendInfoLogNoCode(EventCodes.MinorCode.SUCCESSFULLY_JOINED_DOMAIN, EventCodes.MinorCode.SUCCESSFULLY_JOINED_WORKGROUP);
        }

        public void LogSuccessAlreadyJoined()
        {
            // A join that finds the machine already joined is logged at Information level,
            // although its codes carry the ALREADY_JOINED_ERROR names.
            SendInfoLogNoCode(EventCodes.MinorCode.JOIN_DOMAIN_ALREADY_JOINED_ERROR, EventCodes.MinorCode.JOIN_WORKGROUP_ALREADY_JOINED_ERROR);
        }

        public void LogNonRetriableError(uint result)
        {
            SendWarningLog(EventCodes.MinorCode.JOIN_DOMAIN_NON_RETRIABLE_ERROR, EventCodes.MinorCode.JOIN_WORKGROUP_NON_RETRIABLE_ERROR, result);
        }

        public void LogNonRetriableErrorRejected()
        {
            // Logs the fixed text "Rejected" in place of a numeric code.
            SendLogWithMessage(EventCodes.MinorCode.JOIN_DOMAIN_NON_RETRIABLE_ERROR, EventCodes.MinorCode.JOIN_WORKGROUP_NON_RETRIABLE_ERROR, "Rejected", EventLogEntryType.Warning);
        }

        public void LogRetriableError(uint result)
        {
            // Retriable errors are logged at Information level, while non-retriable errors and
            // unjoin failures are Warnings.
            SendInfoLog(EventCodes.MinorCode.JOIN_DOMAIN_RETRIABLE_ERROR, EventCodes.MinorCode.JOIN_WORKGROUP_RETRIABLE_ERROR, result);
        }

        public void LogFailedToUnjoin(uint code)
        {
            SendWarningLog(EventCodes.MinorCode.JOIN_DOMAIN_FAILED_TO_UNJOIN, EventCodes.MinorCode.JOIN_WORKGROUP_FAILED_TO_UNJOIN, code);
        }

        public void LogNoMoreRetries()
        {
            SendWarningLogNoCode(EventCodes.MinorCode.JOIN_DOMAIN_NO_MORE_RETRIES, EventCodes.MinorCode.JOIN_WORKGROUP_NO_MORE_RETRIES);
        }

        #endregion
    }
}
