using System;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Reports.DeviceHardware;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ServerStorage;

namespace Ralsalia.Server.Common.Reports
{
    /// <summary>
    /// Builds the reporter of a report the server runs from the report's parameters. A kind of
    /// report whose reporter the server does not hold is refused.
    /// </summary>
    public class ReportProvider : IReporterProvider
    {
        public ReportProvider(IServerCommonEnvironment serverCommonEnvironment)
        {
        }

        public IReporter CreateReporter(IRunReportParams runReportParams)
        {
            var storage = runReportParams as RunServerStorageParams;
            if (storage != null)
            {
                return new ServerStorageReporter(storage.Name, storage.User, storage.VolumeIds, storage.CreationDate);
            }
            var hardware = runReportParams as RunDeviceHardwareReportParams;
            if (hardware != null)
            {
                return new DeviceHardwareReporter(hardware.Name, hardware.User, hardware.ContainerIds, hardware.CreationDate);
            }
            throw new NotSupportedException(string.Format("The server has no reporter for {0} reports", runReportParams.ReportType));
        }
    }
}
