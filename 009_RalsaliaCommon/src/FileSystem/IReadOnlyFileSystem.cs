/*
 * Adds listing to IFileOpener: file and directory names, entry info, a file's streams, size,
 * existence, directory check and file times. The listing calls return List, while
 * EnumerateDirectoryContents returns an IEnumerable.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.FileSystem
{
    public interface IReadOnlyFileSystem : IFileOpener
    {
        List<string> ListFiles(string dirPath);
        List<string> ListDirectories(string dirPath);
        IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath); 
        List<string> EnumerateStreams(FileProperties properties);
        long GetFileSize(FileProperties properties);
        bool Exists(FileProperties properties);
        bool IsDir(string dirPath);
        FileTimes GetFileTimes(FileProperties properties);
    }
}
