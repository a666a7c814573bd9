/*
 * Declares what the scheduler needs from the admin side: suspending and resuming devices for given
 * containers and weighted cvd lists, listing connected uploading cvds with or without suspension,
 * and attaching server ids to cvd records.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using static Ralsalia.Server.Tools.CEScheduler.CEScheduler;

namespace Ralsalia.Server.Tools.CEScheduler
{
    /// <summary>
    /// Acts as an adapter between the scheduler and the AdminApi interface
    /// </summary>
    public interface IAdminApiAdapter
    {
        void SuspendDevices(IList<ContainerId> containers, List<CvdInfoWithWeight> cvdList);

        void ResumeDevices(IList<ContainerId> containers, List<CvdInfoWithWeight> cvdList);

        List<ManagementCvdInfo> GetAllConnectedUploadingCvds();

        List<ManagementCvdInfo> GetAllConnectedUploadingSuspendedCvds();

        List<CvdInfoWithServer> AddCvdServerId(IEnumerable<ManagementCvdInfo> cvdList);
    }
}
