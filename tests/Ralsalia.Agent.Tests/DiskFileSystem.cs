using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent.Tests
{
    /// <summary>
    /// A file system over a temporary directory of the local disk, for code that is handed an
    /// IFileSystem. Backslashes in the paths it is given separate directories here as on Windows.
    /// </summary>
    internal sealed class DiskFileSystem : FileSystemCommonBase, IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DiskFileSystem()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        public string Full(string path)
        {
            return Path.Combine(root, path.Replace('\\', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar));
        }

        public override FileSystemId Id
        {
            get { return new FileSystemId(1); }
        }

        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            string full = Full(properties.path);
            if (!File.Exists(full) && (openMode == FileMode.Open || openMode == FileMode.Truncate))
            {
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return new ManagedFileStream(properties.path, new FileStream(full, openMode, accessMask, shareMode));
        }

        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            string full = Full(dstPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.Move(Full(srcProperties.path), full);
        }

        public override void MoveDir(string srcPath, string dstPath)
        {
            Directory.Move(Full(srcPath), Full(dstPath));
        }

        public override void CopyFile(FileProperties properties, string dstPath)
        {
            File.Copy(Full(properties.path), Full(dstPath));
        }

        public override bool DeleteFile(FileProperties properties)
        {
            string full = Full(properties.path);
            bool existed = File.Exists(full);
            File.Delete(full);
            return existed;
        }

        /// <summary>
        /// As the volume's native file system does, a recursive delete of a missing folder is done.
        /// </summary>
        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            if (!recursive || Directory.Exists(Full(properties.path)))
            {
                Directory.Delete(Full(properties.path), recursive);
            }
        }

        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return OpenFile(properties, FileMode.Open, access, FileShare.Read, FileStreamFlags.None);
        }

        public override void CreateDirectory(FileProperties properties)
        {
            Directory.CreateDirectory(Full(properties.path));
        }

        public override List<string> ListFiles(string dirPath)
        {
            string full = Full(dirPath);
            return Directory.Exists(full) ? Directory.GetFiles(full).Select(Path.GetFileName).ToList() : new List<string>();
        }

        public override List<string> ListDirectories(string dirPath)
        {
            string full = Full(dirPath);
            return Directory.Exists(full) ? Directory.GetDirectories(full).Select(Path.GetFileName).ToList() : new List<string>();
        }

        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            var dir = new DirectoryInfo(Full(dirPath));
            if (!dir.Exists)
            {
                return new FileEntryInfo[0];
            }
            return dir.GetDirectories().Select(d => FileEntryInfo.DirInfo(d.Name, d.CreationTimeUtc, d.LastWriteTimeUtc, d.LastAccessTimeUtc))
                .Concat(dir.GetFiles().Select(f => FileEntryInfo.FileInfo(f.Name, f.Length, f.CreationTimeUtc, f.LastWriteTimeUtc, f.LastAccessTimeUtc)))
                .ToList();
        }

        public override List<string> EnumerateStreams(FileProperties properties)
        {
            return new List<string>();
        }

        public override bool Exists(FileProperties properties)
        {
            string full = Full(properties.path);
            return File.Exists(full) || Directory.Exists(full);
        }

        public override bool IsDir(string dirPath)
        {
            return Directory.Exists(Full(dirPath));
        }

        public override long GetFileSize(FileProperties properties)
        {
            return new FileInfo(Full(properties.path)).Length;
        }

        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            using (var stream = File.OpenWrite(Full(properties.path)))
            {
                stream.SetLength(fileSize);
            }
        }

        public override FileTimes GetFileTimes(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            return null;
        }

        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
        }
    }
}
