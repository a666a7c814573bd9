/*
 * Collects errors keyed by DesktopMessageCode with detail text, then tells whether any exist and
 * formats them.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public interface IPreCommitReport
    {
        void ReportError(DesktopMessageCode code, String details);

        Boolean ContainsErrors();

        String FormattedReport();
    }
}
