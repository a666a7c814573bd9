/*
 * Starts by decoding the incoming diff with a SignatureBasedDiffStream. It passes itself as that
 * stream's xmit target, so the base class can switch to chunk-store decoding when the last block
 * is sent.
 */
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class BlockDiffReceiverStream : BlockDiffReceiverStreamBase
    {
        public BlockDiffReceiverStream(IChunkStore chunkStore, IFileStream dstStream, IChunkCacher chunkCacher, 
                                       TransferStreamInfo info, IXmitTarget xmitTarget, IChunkStoreCache chunkStoreCache)
            : base(dstStream, chunkCacher, info, xmitTarget, chunkStoreCache)
        {
            activeStream = new SignatureBasedDiffStream(chunkStore, dstStream, chunkCacher, info, this);
        }
    }
}
