using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.FileSystem {
    /// <summary>
    /// Represents a file system error handler which is being
    /// invoked whenever a file system error is detected.
    /// </summary>
    public interface IFileSystemErrorHandler {
        /// <summary>
        /// Called whenever a remote storage is not available (no connection to a remote share could be estabilished)
        /// </summary>
        /// <param name="volume"></param>
        void OnRemoteStorageNotAvailable(Volume volume);

        /// <summary>
        /// Called whenever there is not enough disk space to preform the file system operation.
        /// </summary>
        /// <param name="volume"></param>
        void OnNotEnoughDiskSpace(Volume volume);

        /// <summary>
        /// Resets the file system error state.
        /// </summary>
        void ResetState(Volume volume);

        /// <summary>
        /// Sets a volume mounter.
        /// </summary>
        /// <param name="mounter"></param>
        void SetVolumeMounter(IVolumeMounter mounter);
    }
}
