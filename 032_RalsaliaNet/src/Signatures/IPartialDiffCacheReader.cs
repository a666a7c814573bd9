/*
 * Reads a stored signature and enumerates its cached chunks; as an IDisposable, it should be
 * disposed once reading is done.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    public interface IPartialDiffCacheReader : IDisposable
    {
        Signature ReadSignature();
        IEnumerable<ChunkInfo> EnumerateFromCache();
    }
}
