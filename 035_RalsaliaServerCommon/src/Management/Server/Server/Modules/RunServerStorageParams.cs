using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// A server storage report over the given volumes.
    /// </summary>
    public class RunServerStorageParams : IRunReportParams
    {
        public RunServerStorageParams(string name, string user, string creationDate, IList<int> volumeIds)
        {
            Name = name;
            User = user;
            CreationDate = creationDate;
            VolumeIds = volumeIds;
        }

        public string Name { get; private set; }

        public string User { get; private set; }

        public string CreationDate { get; private set; }

        public IList<int> VolumeIds { get; private set; }

        public ReportType ReportType
        {
            get { return ReportType.StorageReport; }
        }
    }
}
