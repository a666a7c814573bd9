/*
 * Notifier whose OnError does nothing, for code that needs an IFileSystemErrorNotifier but no
 * reaction.
 */
namespace Ralsalia.Server.Common.FileSystem
{
    public class EmptyRemoteStorageNotAvailableNotifier : IFileSystemErrorNotifier
    {
        #region Implementation of IFileSystemErrorNotifier

        public void OnError()
        {
        }

        #endregion
    }
}
