/*
 * Path-based sieve tests: whether a file or directory falls outside the sieve, and whether a file
 * is on the exclude list.
 */
using System;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.DesktopUtils
{
    public interface ISieve
    {
        Boolean IsFileNotInSieve(String path, String baseName);
        Boolean IsDirectoryNotInSieve(String path);
        Boolean IsFileInExcludeList(String path, String baseName);
    }
}
