using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// A hardware report over the given devices.
    /// </summary>
    public class RunDeviceHardwareReportParams : IRunReportParams
    {
        public RunDeviceHardwareReportParams(string name, string user, string creationDate, IList<ContainerId> containerIds)
        {
            Name = name;
            User = user;
            CreationDate = creationDate;
            ContainerIds = containerIds;
        }

        public string Name { get; private set; }

        public string User { get; private set; }

        public string CreationDate { get; private set; }

        public IList<ContainerId> ContainerIds { get; private set; }

        public ReportType ReportType
        {
            get { return ReportType.DeviceHardwareReport; }
        }
    }
}
