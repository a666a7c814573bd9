/*
 * Builds an IReportService for the report server described by a ReportServerInfo.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IReportServiceProvider
    {
        IReportService GetReportService(ReportServerInfo info);
    }
}
