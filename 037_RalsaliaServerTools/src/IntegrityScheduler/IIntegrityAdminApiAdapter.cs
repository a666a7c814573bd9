using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.IntegrityScheduler
{
    /// <summary>
    /// Acts as an adapter between the integrity scheduler and the AdminApi interface
    /// </summary>
    public interface IIntegrityAdminApiAdapter
    {
        IEnumerable<ManagementCvdInfo> GetCvdsFromCollection(string collectionName);

        ReportId RunReport(ManagementCvdInfo cvd, CvdIntegrityMode cvdIntegrityMode);

        IEnumerable<ReportInfo> GetAllCvdIntegrityReports();
    }
}
