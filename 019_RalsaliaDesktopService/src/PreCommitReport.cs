/*
 * Gathers pre-commit errors into one text report. Each ReportError marks the report as failed and
 * appends the message for the code followed by the details, logging it unless Silent is set.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Desktop.Common;
using EventCode = Ralsalia.Common.Resources.EventCode;

namespace Ralsalia.Desktop.Service
{
    public class PreCommitReport : IPreCommitReport
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PreCommitReport));
        private bool containsErrors;
        /// <summary>
        /// Starts empty, so with no errors FormattedReport returns an empty string.
        /// </summary>
        private string formattedReport = "";
        private bool silent;

        #region IPreCommitReport Members

        public void ReportError(DesktopMessageCode code, string details)
        {
            containsErrors = true;
            string message = EventCode.GetDesktopMessage((long)code);
            // For example, message "M" and details "D" append "M\r\nD\r\n\r\n", which leaves a
            // blank line between consecutive entries.
            string formattedMessage = string.Format("{0}\r\n{1}\r\n\r\n", message, details);

            if (!Silent)
            {
                logger.InfoFormat("Reporting Pre-Commit Error: {0}", formattedMessage);
            }

            formattedReport += formattedMessage;
        }

        public bool Silent
        {
            get { return silent; }
            set { silent = value; }
        }

        public bool ContainsErrors()
        {
            return containsErrors;
        }

        public string FormattedReport()
        {
            return formattedReport;
        }

        #endregion
    }
}
