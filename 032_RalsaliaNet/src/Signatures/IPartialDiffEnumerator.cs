/*
 * Pairs an Available flag with the original signature and an enumeration of chunks for one partial
 * diff.
 */
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    public interface IPartialDiffEnumerator
    {
        bool Available { get; }
        Signature OriginalSignature { get; }

        IEnumerable<ChunkInfo> EnumerateChunks();
    }
}
