/*
 * Serializable holder for a file's creation, last-access and last-write FILETIME values, copied by
 * the constructor into public fields in that order.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Ralsalia.Common.FileSystem
{
    [Serializable]
    public class FileTimes
    {
        public FILETIME CreationTime;
        public FILETIME LastAccessTime;
        public FILETIME LastWriteTime;

        public FileTimes(FILETIME creationTime, FILETIME lastAccessTime, FILETIME lastWriteTime)
        {
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            LastWriteTime = lastWriteTime;
        }
    }
}
