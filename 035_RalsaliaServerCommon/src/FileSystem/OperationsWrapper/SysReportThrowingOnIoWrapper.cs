/*
 * Runs an action and replaces a RemoteStorageException or an IOException with
 * SysReportDestinationIsNotAvailableException. Any other exception passes through unchanged.
 * Wrap(Action) simply calls WrapForceRun, so the two behave the same. The original exception is
 * not attached, so its message and stack are lost.
 */
using System;
using System.IO;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Server.Common.FileSystem.OperationsWrapper
{
    public class SysReportThrowingOnIoWrapper : IFileSystemOperationsWrapper
    {
        #region Implementation of IFileSystemOperationsWrapper

        public void Wrap(Action action)
        {
            WrapForceRun(action);
        }

        public T Wrap<T>(Func<T> action)
        {
            try
            {
                return action.Invoke();
            }
            catch (RemoteStorageException)
            {
                throw new SysReportDestinationIsNotAvailableException();
            }
            catch (IOException)
            {
                throw new SysReportDestinationIsNotAvailableException();
            }
        }

        public void WrapForceRun(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (RemoteStorageException)
            {
                throw new SysReportDestinationIsNotAvailableException();
            }
            catch (IOException)
            {
                throw new SysReportDestinationIsNotAvailableException();
            }
        }

        #endregion
    }
}
