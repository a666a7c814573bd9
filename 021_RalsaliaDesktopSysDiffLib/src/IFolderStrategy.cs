/*
 * Supplies a folder's entries, two equality comparers for matching them, and each entry's path
 * translated for a manifest.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.SysDiffLib
{
    public interface IFolderStrategy
    {
        IEnumerable<IFileMetaInfo> GetFilesInFolder(string folderPath);
        IEqualityComparer<IFileMetaInfo> FullComparer { get; }
        IEqualityComparer<IFileMetaInfo> NameComparer { get; }
        string TranslatePathForManifest(IFileMetaInfo fileMetaInfo);
    }
}
