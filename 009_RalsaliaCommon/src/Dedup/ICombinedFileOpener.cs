/*
 * Combines a dedup index and a file opener to open data streams, read metadata, and decide for
 * each file whether its data should be verified.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Dedup
{
    public interface ICombinedFileOpener
    {
        IDedupIndex DedupIndex { get; }
        IFileOpener FileOpener { get; }
        IFileStream OpenDataAccessStream(FileProperties properties);
        MetaData GetMetaData(FileProperties properties);
        bool ShouldVerifyData(FileProperties properties);
    }
}
