/*
 * Serializable progress counters that give the bytes and files done against their totals as
 * unsigned 64-bit values, with a readable ToString.
 */
namespace Ralsalia.Desktop.Common
{
    using System;

    [Serializable]
    public struct TimeMachineProgress
    {
        public ulong currentBytes;
        public ulong totalBytes;
        public ulong currentFiles;
        public ulong totalFiles;
        public override string ToString()
        {
            return String.Format("TimeMachineProgress [currentBytes {0}, totalBytes {1}, currentFiles {2}, totalFiles {3}]", currentBytes, totalBytes, currentFiles, totalFiles);
        }
    }
}
