using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// For hosts that keep no fixed-block signatures: every file has no blocks.
    /// </summary>
    public class DummyBlockHashEnumeratorCache : IBlockHashEnumeratorCache
    {
        public IEnumerable<BlockInfo> EnumerateBlockHashes(IFileOpener fileOpener, string path)
        {
            yield break;
        }
    }
}
