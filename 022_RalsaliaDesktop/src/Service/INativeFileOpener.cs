/*
 * Declares opening a file for reading as an IFileStream and fetching MetaData for a path or
 * volume.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public interface INativeFileOpener
    {
        IFileStream OpenFileRead(string path);
        MetaData GetMetadata(string path, bool isVolume);
    }
}
