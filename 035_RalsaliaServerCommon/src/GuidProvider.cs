using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Registration;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// A GUID kept in a file (its 16 bytes) on a file system; a missing file gives Guid.Empty.
    /// </summary>
    public class GuidProvider : IGuidProvider
    {
        private readonly IFileSystem fileSystem;
        private readonly string fileName;

        public GuidProvider(IFileSystem fileSystem, string fileName)
        {
            this.fileSystem = fileSystem;
            this.fileName = fileName;
        }

        public Guid StoredGuid
        {
            get
            {
                using (IFileStream stream = fileSystem.OpenFileRead(FileProperties.DiskOnly(fileName)))
                {
                    if (stream == null)
                    {
                        return Guid.Empty;
                    }
                    var bytes = new byte[16];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count <= 0)
                        {
                            return Guid.Empty;
                        }
                        read += count;
                    }
                    return new Guid(bytes);
                }
            }
            set
            {
                using (IFileStream stream = fileSystem.CreateFile(FileProperties.DiskOnly(fileName)))
                {
                    byte[] bytes = value.ToByteArray();
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
