using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// An integrity report of one layer on one volume.
    /// </summary>
    public class RunLayerIntegrityReportParams : IRunReportParams
    {
        public RunLayerIntegrityReportParams(ImageIdentifier layerId, int volumeId, string name, string user, string creationDate)
        {
            LayerId = layerId;
            VolumeId = volumeId;
            Name = name;
            User = user;
            CreationDate = creationDate;
        }

        public ImageIdentifier LayerId { get; private set; }

        public int VolumeId { get; private set; }

        public string Name { get; private set; }

        public string User { get; private set; }

        public string CreationDate { get; private set; }

        public ReportType ReportType
        {
            get { return ReportType.LayerIntegrityReport; }
        }
    }
}
