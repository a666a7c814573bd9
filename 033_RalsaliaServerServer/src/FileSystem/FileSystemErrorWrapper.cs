using System;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem.OperationsWrapper
{
    /// <summary>
    /// Runs file system operations of one volume and tells the error handler when one fails for
    /// lack of disk space or because the remote storage is gone; the exception is thrown on.
    /// </summary>
    public class FileSystemErrorWrapper : IFileSystemOperationsWrapper
    {
        private readonly IFileSystemErrorHandler handler;
        private readonly Volume volume;

        public FileSystemErrorWrapper(IFileSystemErrorHandler handler, Volume volume)
        {
            this.handler = handler;
            this.volume = volume;
        }

        public void Wrap(Action action)
        {
            Wrap(() => { action(); return true; });
        }

        public T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (NotEnoughDiskSpaceException)
            {
                handler.OnNotEnoughDiskSpace(volume);
                throw;
            }
            catch (RemoteStorageException)
            {
                handler.OnRemoteStorageNotAvailable(volume);
                throw;
            }
        }

        public void WrapForceRun(Action action)
        {
            Wrap(action);
        }
    }
}
