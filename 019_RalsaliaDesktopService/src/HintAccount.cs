using Ralsalia.Common.SerializedObjects;

using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This class provides a hint upon a hard link account and is to be mainly used by the VssCache.
    /// When a candidate for being hard linked is copied into the VSS, it notifies the cache of
    /// that copy; suppose it was already copied. Then both the original and the copy will notify
    /// the cache of having said work done. Only after both are done is the cache sure that the copy
    /// really took place and can speculate that the file was copied and is hard-linked.
    /// </summary>
    internal class HintAccount
    {
        public uint RefCount { get; private set; }

        private HashSet<string> fileNames = new HashSet<string>();
        public HashSet<string> FileNames { get { return fileNames; } }
        /// <summary>
        /// Names are compared case-sensitively, so two spellings of one path count as two names.
        /// </summary>
        public void AddFileName(string fileName) { fileNames.Add(fileName); }

        public void Increment(string fileName)
        {
            AddFileName(fileName);
            ++RefCount;
        }

        public void Decrement(string fileName)
        {
            AddFileName(fileName);
            // RefCount is unsigned, so decrementing from zero wraps around to uint.MaxValue
            // instead of going negative.
            --RefCount;
        }
    }
}
