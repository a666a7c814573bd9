using System.Collections.Generic;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// The entries of a directory, for a scan; the root is the empty path.
    /// </summary>
    public interface IScanLister
    {
        IEnumerable<FileEntryInfo> EnumerateEntries(string path);
    }
}
