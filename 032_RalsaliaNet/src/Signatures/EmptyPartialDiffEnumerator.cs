using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Empty signature enumerator. This can be used to prevent signature operations in
    /// situations where it makes no sense to calculate signatures.
    /// </summary>
    public class EmptyPartialDiffEnumerator : IPartialDiffEnumerator
    {

        /// <summary>
        /// Return true if signature information is available for a file.
        /// </summary>
        public bool Available
        {
            get
            {
                // Always false, so callers must not touch OriginalSignature or EnumerateChunks.
                return false;
            }
        }

        /// <summary>
        ///  Always throws exception.
        /// </summary>
        public Signature OriginalSignature
        {
            get
            {
                // Throws rather than returning null, so a caller that skips the Available check
                // fails loudly.
                throw new InvalidOperationException("No orignal signature available in EmptyPartialDiffEnumerator");
            }
        }

        /// <inheritdoc/>
        public IEnumerable<ChunkInfo> EnumerateChunks()
        {
            throw new InvalidOperationException("No chunks available in EmptyPartialDiffEnumerator");
        }
    }
}
