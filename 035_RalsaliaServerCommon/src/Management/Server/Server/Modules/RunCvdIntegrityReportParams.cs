using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// An integrity report of one CVD.
    /// </summary>
    public class RunCvdIntegrityReportParams : IRunReportParams
    {
        public RunCvdIntegrityReportParams(string name, string user, string creationDate, PvdId cvdId, CvdIntegrityMode integrityMode, bool topLayerOnly)
        {
            Name = name;
            User = user;
            CreationDate = creationDate;
            CvdId = cvdId;
            IntegrityMode = integrityMode;
            TopLayerOnly = topLayerOnly;
        }

        public string Name { get; private set; }

        public string User { get; private set; }

        public string CreationDate { get; private set; }

        public PvdId CvdId { get; private set; }

        public CvdIntegrityMode IntegrityMode { get; private set; }

        public bool TopLayerOnly { get; private set; }

        public ReportType ReportType
        {
            get { return ReportType.CvdIntegrityReport; }
        }
    }
}
