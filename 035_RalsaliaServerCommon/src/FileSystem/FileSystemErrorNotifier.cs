/*
 * Adapts the parameterless OnError to an IFileSystemErrorHandler. It binds the volume at
 * construction and reports each error as remote storage being unavailable for that volume.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem
{
    public class FileSystemErrorNotifier : IFileSystemErrorNotifier
    {
        private readonly IFileSystemErrorHandler handler;
        private readonly Volume volume;

        public FileSystemErrorNotifier(IFileSystemErrorHandler handler, Volume volume)
        {
            this.handler = handler;
            this.volume = volume;
        }

        #region Implementation of IFileSystemErrorNotifier

        public void OnError()
        {
            handler.OnRemoteStorageNotAvailable(volume);
        }

        #endregion
    }
}
