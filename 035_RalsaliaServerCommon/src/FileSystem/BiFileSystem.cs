using System.Collections.Generic;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// The files of one base image version (its folder on the volume), for reading only.
    /// </summary>
    public class BiFileSystem : IReadOnlyFileSystem
    {
        private readonly IFileSystem fileSystem;

        public BiFileSystem(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public FileSystemId Id
        {
            get { return fileSystem.Id; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return fileSystem.OpenFileRead(properties);
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return fileSystem.GetMetadata(properties);
        }

        public List<string> ListFiles(string dirPath)
        {
            return fileSystem.ListFiles(dirPath);
        }

        public List<string> ListDirectories(string dirPath)
        {
            return fileSystem.ListDirectories(dirPath);
        }

        public IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            return fileSystem.EnumerateDirectoryContents(dirPath);
        }

        public List<string> EnumerateStreams(FileProperties properties)
        {
            return fileSystem.EnumerateStreams(properties);
        }

        public long GetFileSize(FileProperties properties)
        {
            return fileSystem.GetFileSize(properties);
        }

        public bool Exists(FileProperties properties)
        {
            return fileSystem.Exists(properties);
        }

        public bool IsDir(string dirPath)
        {
            return fileSystem.IsDir(dirPath);
        }

        public FileTimes GetFileTimes(FileProperties properties)
        {
            return fileSystem.GetFileTimes(properties);
        }
    }
}
