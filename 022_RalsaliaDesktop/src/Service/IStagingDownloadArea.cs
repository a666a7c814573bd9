/*
 * Extends IStagingArea with completion callbacks for prefetch and file-restore download items,
 * each given a path.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public interface IStagingDownloadArea : IStagingArea
    {
        void OnDownloadPrefetchItemComplete(string path);
        void OnDownloadFileRestoreItemComplete(string path);
    }
}
