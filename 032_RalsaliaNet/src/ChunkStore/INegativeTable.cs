using System.Linq;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Implements a form of the Bloom filter algorithm (see http://en.wikipedia.org/wiki/Bloom_filter)
    /// </summary>
    /// <remarks>
    /// Since we have 21 bits of entropy by definition in the tail of the signature,
    /// we can further derive N different hashes from the two 32 picked numbers
    /// </remarks>
    public interface INegativeTable
    {
        /// <summary>
        /// A Bloom filter can report false positives but no false negatives, so a failed Test means
        /// the signature was never Set.
        /// </summary>
        void Set(Signature signature);

        /// <summary>
        /// Clearing one signature can also clear bits shared with other signatures, making their
        /// Test fail.
        /// </summary>
        void Clear(Signature signature);

        void ClearAll();

        /// <summary>
        /// True means possibly present; confirm against the real store before relying on it.
        /// </summary>
        bool Test(Signature signature);
    }
}
