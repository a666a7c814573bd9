/*
 * Operations on Pvd records: committing database state and files for an image version, clearing
 * pending commits and layers, setting assignment and layer statuses, and updating users. Manifest
 * streams and scheduled flattening take an ICvdAccessor, which is the type both CreateCvdAccessor
 * overloads return. CommitCvdFiles and SyncVersions take an IServerConnector instead of a Pvd.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Server
{
    public interface ICvdUtils
    {
        void CommitCvdDb(Pvd pvd, ImageVersion version);
        void CommitCvdFiles(IServerConnector context, ImageVersion postVersion);
        void ClearPendingCommit(Pvd pvd);
        void ScheduleFlattening(ICvdAccessor cvdAccesses);
        void SyncVersions(IServerConnector context, ImageVersion version);
        void RemovePendingLayers(Pvd pvd);
        void SetAssignmentOperationalStatus(Pvd pvd, AssignmentStatus status);
        /// <summary>
        /// The nullable AssignmentType lets a status be set without naming an assignment type.
        /// </summary>
        void SetAssignmentStatus(Pvd pvd, EndPointImageInfo imageInfo, AssignmentType? type, AssignmentStatus status);
        void SetLayerAssignmentStatus(Pvd pvd, ImageIdentifier layerId, AssignmentType? type, AssignmentStatus status);
        void UpdateCvdUsers(Pvd cvd, UserProfile[] userProfiles);

        /// <summary>
        /// Read-only and writable manifest streams are separate return types, so callers pick the
        /// writable one only when they mean to write.
        /// </summary>
        IStreamingManifest CreateManifestStream(ICvdAccessor cvdAccess);
        IStreamingManifest CreateManifestStream(ICvdAccessor cvdAccess, ArchiveInfo archiveInfo);
        IStreamingWriteManifest CreateWritableManifestStream(ICvdAccessor cvdAccess);

        ICvdAccessor CreateCvdAccessor(Pvd cvd);
        ICvdAccessor CreateCvdAccessor(Pvd cvd, bool fallThrough);
    }
}
