using System;
using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Tools.Common
{
    /// <summary>
    /// Holds a volume's lock file open for writing until disposed, so a second tool (or the server)
    /// that takes the same lock fails while this one works on the volume; readers may still open it.
    /// </summary>
    public sealed class WriteLockHandle : IDisposable
    {
        private IFileStream lockStream;

        public WriteLockHandle(IFileSystem fileSystem, string lockFilePath)
        {
            lockStream = fileSystem.OpenFile(FileProperties.DiskOnly(lockFilePath), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        }

        public void Dispose()
        {
            if (lockStream != null)
            {
                lockStream.Dispose();
                lockStream = null;
            }
        }
    }
}
