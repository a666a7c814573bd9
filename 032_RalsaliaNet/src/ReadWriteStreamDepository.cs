using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common
{
    /// <summary>
    /// Named streams kept as files of a file system, in folders that are created as needed.
    /// </summary>
    public class ReadWriteStreamDepository : IReadWriteStreamDepository
    {
        private readonly IFileSystem fileSystem;

        public ReadWriteStreamDepository(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Throws when the stream does not exist.
        /// </summary>
        public IFileStream OpenFile(string path)
        {
            return fileSystem.OpenFile(FileAt(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// The stream, or null when its signature is not the one asked for.
        /// </summary>
        public IFileStream OpenFile(string path, Signature signature)
        {
            IFileStream stream = OpenFile(path);
            if (stream.Signature.Equals(signature))
            {
                return stream;
            }
            stream.Close();
            return null;
        }

        public IFileStream CreateFile(string path)
        {
            CreateParentDirectories(path);
            return fileSystem.OpenFile(FileAt(path), FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        public void DeleteFile(string path)
        {
            fileSystem.DeleteFile(FileAt(path));
        }

        public void DeleteDir(string dir)
        {
            var properties = new FileProperties { path = dir, type = FileType.MetaData };
            if (fileSystem.Exists(properties))
            {
                fileSystem.DeleteDir(properties, true);
            }
        }

        public void DeleteAllDirs()
        {
            foreach (string dir in fileSystem.ListDirectories(string.Empty))
            {
                DeleteDir(dir);
            }
        }

        private static FileProperties FileAt(string path)
        {
            return new FileProperties { path = path, type = FileType.PlainData };
        }

        private void CreateParentDirectories(string path)
        {
            string[] parts = path.Split('\\', '/');
            string dir = null;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                dir = dir == null ? parts[i] : dir + "\\" + parts[i];
                var properties = new FileProperties { path = dir, type = FileType.MetaData };
                if (!fileSystem.Exists(properties))
                {
                    fileSystem.CreateDirectory(properties);
                }
            }
        }
    }
}
