namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using NHibernate;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;

    /// <summary>
    /// The helpers the admin logic's pieces share: the lock of Shutdown, the calling user, disk
    /// work whose storage failures become faults, and layer lookups by identifier.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        private readonly object padlock = new object();

        private static string GetUserName() {
            return AuditEventGenerator.UserName();
        }

        private static T WrapDiskOperation<T>(Func<T> diskOperation, ServerEventMajorCode majorCode, Volume volume) {
            return DiskBasedDataFetcher.WrapDiskOperation(diskOperation, majorCode, volume);
        }

        private static void WrapDiskOperation(Action diskOperation, ServerEventMajorCode majorCode, Volume volume) {
            DiskBasedDataFetcher.WrapDiskOperation(() => { diskOperation(); return true; }, majorCode, volume);
        }

        /// <summary>
        /// The snapshots taken within the range, both ends included.
        /// </summary>
        private static IList<ArchiveInfo> FilterSnapshots(IList<ArchiveInfo> archives, DateTime startTime, DateTime endTime) {
            return archives.Where(a => startTime <= a.ArchiveTime && a.ArchiveTime <= endTime).ToList();
        }

        private IList<BaseImage> GetBaseImagesByBiIdentifiers(ISession session, IList<ImageIdentifier> biIdentifiers) {
            return biIdentifiers.Select(id => commonStorageOperations.GetBaseImageByBiIdentifier(session, id, false)).Where(bi => bi != null).ToList();
        }

        private IList<BaseImageWithCvdCount> GetBaseImagesWithCvdCountByBiIdentifiers(ISession session, IList<ImageIdentifier> biIdentifiers) {
            return biIdentifiers.Select(id => managementStorageOperations.GetBiWithCvdCount(session, id.ID, id.Version)).Where(bi => bi != null).ToList();
        }
    }
}
