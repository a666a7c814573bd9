/*
 * IFileSystemErrorHandler whose callbacks all do nothing. They are virtual, so a subclass such as
 * ChunkStoreFileSystemErrorHandler overrides only the events it reacts to.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem
{
    public class EmptyFileSystemErrorHandler : IFileSystemErrorHandler
    {
        #region Implementation of IFileSystemErrorHandler

        public virtual void OnRemoteStorageNotAvailable(Volume volume)
        {
        }

        public virtual void OnNotEnoughDiskSpace(Volume volume)
        {
        }

        public virtual void ResetState(Volume volume)
        {
        }

        public virtual void SetVolumeMounter(IVolumeMounter mounter)
        {
        }

        #endregion
    }
}
