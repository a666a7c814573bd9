/*
 * Presents several combined file openers as one, searching from the last array element back to the
 * first, so later openers take precedence. Both read methods return the first non-null stream
 * found, or null if no opener has the file. IsInBi checks only the last opener.
 */
using System;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports
{
    public class MultiFileOpener : IMultiFileOpener
    {
        private readonly ICombinedFileOpener[] openers;

        /// <summary>
        /// Always Undefined, because this object spans several openers rather than one file system.
        /// </summary>
        public FileSystemId Id
        {
            get { return FileSystemId.Undefined; }
        }

        public MultiFileOpener(ICombinedFileOpener[] openers)
        {
            this.openers = openers;
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            // The reverse loop gives priority to the opener at the highest index.
            for (var i = openers.Length - 1; i >= 0; i--)
            {
                var fs = openers[i].FileOpener.OpenFileRead(properties);
                if (fs != null)
                {
                    return fs;
                }
            }
            return null;
        }

        public bool IsInBi(FileProperties properties)
        {
            // Asks only the last opener. The stream is opened just to test whether the file is
            // present and is disposed at once. The array must hold at least one opener.
            var stream = openers[openers.Length-1].OpenDataAccessStream(properties);
            if (stream == null) return false;
            stream.Dispose();
            return true;
        }

        /// <summary>
        /// Calls each combined opener's own OpenDataAccessStream, whereas OpenFileRead goes through
        /// its FileOpener.
        /// </summary>
        public IFileStream OpenDataAccessStream(FileProperties properties)
        {
            for (var i = openers.Length - 1; i >= 0; i--)
            {
                var fs = openers[i].OpenDataAccessStream(properties);
                if (fs != null)
                {
                    return fs;
                }
            }
            return null;
        }

        /// <summary>
        /// Metadata cannot be read through this opener; any call throws.
        /// </summary>
        public MetaData GetMetadata(FileProperties properties)
        {
            throw new NotSupportedException();
        }
    }
}
