using System;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem.OperationsWrapper
{
    /// <summary>
    /// Runs file system operations of a volume and tells the error handler when the storage is
    /// unreachable or full (the error still reaches the caller); an operation that succeeds
    /// resets the volume's error state.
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
            Wrap<object>(() => { action(); return null; });
        }

        public T Wrap<T>(Func<T> action)
        {
            T result;
            try
            {
                result = action();
            }
            catch (RemoteStorageException)
            {
                handler.OnRemoteStorageNotAvailable(volume);
                throw;
            }
            catch (NotEnoughDiskSpaceException)
            {
                handler.OnNotEnoughDiskSpace(volume);
                throw;
            }
            handler.ResetState(volume);
            return result;
        }

        public void WrapForceRun(Action action)
        {
            Wrap(action);
        }
    }
}
