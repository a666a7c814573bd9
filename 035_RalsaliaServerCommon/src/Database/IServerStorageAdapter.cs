using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Defines storage operations required by replicas.
    /// </summary>
    public interface IServerStorageAdapter
    {
        /// <summary>
        /// Looks a device up by container id and returns it as a Container.
        /// </summary>
        Container GetDevice(ContainerId containerId);

        /// <summary>
        /// Takes the same id as GetDevice but returns the container together with its related
        /// objects.
        /// </summary>
        Container GetContainerWithObjects(ContainerId containerId);

        Container AddContainer(Container container);

        BaseImage GetBaseImage(ImageIdentifier imageIdentifier);

        bool BaseImageExists(ImageIdentifier biIdentifier);

        /// <summary>
        /// Two GetCvd overloads, one keyed by the device's ContainerId and one by PvdId. The
        /// distinct id types pick the overload at compile time.
        /// </summary>
        Pvd GetCvd(ContainerId deviceId);

        Pvd GetCvd(PvdId cvdId);

        /// <summary>
        /// Needs the disk object plus its archived versions supplied by the caller.
        /// </summary>
        PvdInfo GetCvdInfo(Pvd cvd, IList<ArchiveInfo> archivedVersions);

        Volume GetCvdVolume(Pvd cvd);

        Policy GetPolicy(PolicyIdentifier policyIdentifier);

        /// <summary>
        /// Determines whether a flattening task should be executed. A task will be executed if no other tasks
        /// are in progress for the same cvd or all the in progress tasks were executed earlier than <paramref name="taskId"/>.
        /// If a task for this machine is deleted then this method returns true.
        /// </summary>
        /// <param name="cvdId"></param>
        /// <param name="taskId"></param>
        /// <returns>Returns true if the given task should be executed. </returns>
        bool ShouldFlatteningTaskExecute(PvdId cvdId, long taskId);

        /// <summary>
        /// Counts all flattening tasks for a given cvd
        /// </summary>
        /// <param name="cvdId"></param>
        /// <returns></returns>
        int CountFlatteningTasks(PvdId cvdId);

        /// <summary>
        /// Update the upload/download byte counter of a container.
        /// </summary>
        /// <param name="containerId">Container containerIdentifier whose counter will be updated.</param>
        /// <param name="totalFileDone"></param>
        /// <param name="totalFileCount"></param>
        /// <param name="totalByteDone"></param>
        /// <param name="totalByteCount"></param>
        /// <param name="isUpload">Should we increment the upload or download counter of this container?</param>
        void UpdateContainerCounter(ContainerId containerId,
                                    long totalFileDone,
                                    long totalFileCount,
                                    long totalByteDone,
                                    long totalByteCount,
                                    bool isUpload);

        /// <summary>
        /// Set the state of a container to pending.
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="newState"></param>
        void SetPendingState(ContainerId containerId, PendingState newState);

        /// <summary>
        /// Set the state of a container to pending a conditional activation.
        /// </summary>
        /// <param name="containerId"></param>
        void SetConditionalPendingActivationState(ContainerId containerId);

        /// <summary>
        /// Set the state of a container to suspended (offline or online).
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="state"></param>
        void UpdateContainerSuspendState(ContainerId containerId,
                                         ContainerMode state);

        /// <summary>
        /// Marks a container as external container.
        /// </summary>
        /// <param name="containerId">The container id.</param>
        /// <param name="external">If set to true, marks the container as external container.</param>
        void UpdateContainerExternalState(ContainerId containerId,
                                          bool external);

        /// <summary>
        /// Returns the updated container. serverID is nullable, so a call may set the state without
        /// passing a server id.
        /// </summary>
        Container UpdateContainerState(ContainerId containerId,
                                        ContainerState state,
                                        int? serverID);

        ServerNode GetServerNodeById(int serverId);

        /// <summary>
        /// Stores a pending restore token as a string against the disk.
        /// </summary>
        void SetPendingRestoreToken(PvdId cvdId, string pendingToken);

        /// <summary>
        /// Replaces the disk's user list with the passed array.
        /// </summary>
        void UpdateCvdUsers(PvdId cvdId, UserProfile[] userProfiles);

        /// <summary>
        /// A single call marks both the disk and its containers.
        /// </summary>
        void MarkCvdAndContainersForRemoval(PvdId pvdId);

        /// <summary>
        /// The file and byte totals are keyed by sub-transaction id, not by container.
        /// </summary>
        void UpdateSubTransactionInfo(long subTransactionId, long totalFileCount, long totalByteCount);
    }
}
