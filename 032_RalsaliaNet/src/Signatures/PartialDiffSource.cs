using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Container representing the results of a cache query and/or an on-the-fly signature calculation
    /// </summary>
    public class PartialDiffSource
    {
        /// <summary>
        /// The file's signature
        /// </summary>
        public Signature Signature { get; private set; }

        /// <summary>
        /// The file's hashes
        /// </summary>
        public IEnumerable<ChunkInfo> HashEnumeration { get; private set; }

        /// <summary>
        /// Creates a new PartialDiffSource instance
        /// </summary>
        /// <param name="signature">the file's signature</param>
        /// <param name="hashEnumeration">the file's hashes</param>
        public PartialDiffSource(Signature signature, IEnumerable<ChunkInfo> hashEnumeration)
        {
            // HashEnumeration may be a list already read or a lazily evaluated sequence, depending
            // on the producer.
            this.Signature = signature;
            this.HashEnumeration = hashEnumeration;
        }
    }
}
