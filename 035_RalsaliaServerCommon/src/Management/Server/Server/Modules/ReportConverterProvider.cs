using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Reports.Module;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The converter that renders a stored report of each type in a requested format: the dry-run
    /// reports have one; the others have none.
    /// </summary>
    public class ReportConverterProvider : IReportConverterProvider
    {
        public IReportConverter GetConverter(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.BIUpdateDryRunModuleLevel:
                    return new ModuleReportConverter();
                case ReportType.BIUpdateDryRunProgramLevel:
                    return new ProgramListReportConverter();
                default:
                    return null;
            }
        }
    }
}
