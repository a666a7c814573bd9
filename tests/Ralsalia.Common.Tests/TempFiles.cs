using System;
using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Tests
{
    /// <summary>
    /// Test helper: files in a temporary folder, opened through ManagedFileStream, for the
    /// manifest writers and readers that take a file creator or opener.
    /// </summary>
    internal sealed class TempFiles : IFileCreator, IFileOpener, IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "manifests-" + Guid.NewGuid().ToString("N"));

        public TempFiles()
        {
            Directory.CreateDirectory(root);
        }

        public string FullPath(string path)
        {
            return Path.Combine(root, path);
        }

        public FileSystemId Id
        {
            get { return FileSystemId.Undefined; }
        }

        public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            return new ManagedFileStream(properties.path, new FileStream(FullPath(properties.path), FileMode.Create, FileAccess.ReadWrite));
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return new ManagedFileStream(properties.path, new FileStream(FullPath(properties.path), FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public IFileStream CreateFile(FileProperties properties) { return CreateFile(properties, FileStreamFlags.None); }
        public MetaData GetMetadata(FileProperties properties) { throw new NotSupportedException(); }
        public void CreateDirectory(FileProperties properties) { throw new NotSupportedException(); }
        public void CopyFile(FileProperties properties, string dstPath) { throw new NotSupportedException(); }
        public void CopyMetaData(FileProperties srcProperties, string dstPath) { throw new NotSupportedException(); }
        public void SetMetadata(FileProperties properties, MetaData metaData) { throw new NotSupportedException(); }
        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access) { throw new NotSupportedException(); }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }
}
