using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Encodes binary data to an output stream in block info format.
    /// </summary>
    public class SignatureCacheDataToBlockEncoder : SignatureCacheEncoderBase
    {
        private readonly IStatefulBlockSplitter blockSplitter;

        public SignatureCacheDataToBlockEncoder(IReadWriteStreamDepository cacheStorage, string path, INetEnvironment netEnvironment)
            : base(cacheStorage, path)
        {
            this.blockSplitter = netEnvironment.CreateStatefulBlockSplitter();
        }

        public void ProcessBlock(byte[] bytes, int size)
        {
            this.blockSplitter.SupplyBlock(bytes, 0, size);
            // Every ready block is taken per supplied buffer. Remaining partial data stays in the
            // splitter until later calls or CompleteStream.
            BlockInfo info  = this.blockSplitter.GetNextBlock(false);
            while (info != null)
            {
                WriteBlock(info);
                info = this.blockSplitter.GetNextBlock(false);
            }
        }

        public override void CompleteStream()
        {
            // All remaining blocks are fetched when the stream completes.
            BlockInfo info = this.blockSplitter.GetNextBlock(true);
            while (info != null)
            {
                WriteBlock(info);
                info = this.blockSplitter.GetNextBlock(true);
            }

            // The base header is marked valid only after the last block is written.
            base.CompleteStream();
        }

        private void WriteBlock(BlockInfo block)
        {
            if (outputStream != null)
            {
                byte[] content = BlockInfoEncoder.EncodeBlock(block);
                FileStreamHelper.Write(outputStream, content);
            }
        }
    }
}
