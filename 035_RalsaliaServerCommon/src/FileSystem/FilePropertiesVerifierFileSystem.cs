using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// Checks that the data opened for a file is as long as the file's properties say.
    /// </summary>
    public class FilePropertiesVerifierFileSystem : DedupFileSystemDecorator
    {
        public FilePropertiesVerifierFileSystem(IDedupFileSystem dedupFileSystem)
            : base(dedupFileSystem)
        {
        }

        private static IFileStream Verify(FileProperties properties, IFileStream stream)
        {
            if (stream != null && properties.size.HasValue && stream.Length != properties.size.Value)
            {
                long length = stream.Length;
                stream.Dispose();
                throw new InvalidDataException(string.Format("The data of {0} ({1}) is {2} bytes long, not {3}",
                                                             properties.path, properties.signature, length, properties.size.Value));
            }
            return stream;
        }

        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            IFileStream stream = base.OpenFile(properties, openMode, accessMask, shareMode, flags);
            return openMode == FileMode.Open && accessMask == FileAccess.Read ? Verify(properties, stream) : stream;
        }

        public override IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            return Verify(properties, base.OpenFileRead(properties, param));
        }
    }
}
