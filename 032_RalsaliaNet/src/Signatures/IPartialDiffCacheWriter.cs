/*
 * Receives chunks one at a time through SupplyNextBlock, with Close separate from Dispose.
 */
using System;
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    public interface IPartialDiffCacheWriter : IDisposable
    {
        void SupplyNextBlock(ChunkInfo chunk);
        void Close();
    }
}
