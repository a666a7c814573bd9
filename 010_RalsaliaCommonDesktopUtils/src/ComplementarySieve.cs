/*
 * Wraps another sieve and inverts its answers, so files and directories the wrapped sieve leaves
 * out count as in, and the reverse; the exclude-list query is not supported here and throws.
 */
using System;

namespace Ralsalia.Common.DesktopUtils
{
    public class ComplementarySieve : ISieve
    {
        private readonly ISieve internalSieve;

        public ComplementarySieve(ISieve sieve)
        {
            internalSieve = sieve;
        }

        public bool IsFileNotInSieve(string path, string baseName)
        {
            return !internalSieve.IsFileNotInSieve(path, baseName);
        }

        public bool IsDirectoryNotInSieve(string path)
        {
            return !internalSieve.IsDirectoryNotInSieve(path);
        }

        public bool IsFileInExcludeList(string path, string baseName)
        {
            throw new NotImplementedException("ComplementarySieve.IsFileInExcludeList should not be called");
        }
    }
}
