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
            // At most one block is taken per supplied buffer. Any further ready blocks stay in the
            // splitter until later calls or CompleteStream.
            BlockInfo info  = this.blockSplitter.GetNextBlock(false);
            if (info != null)
            {
                WriteBlock(info);
            }
        }

        public override void CompleteStream()
        {
            // Only a single final block is fetched when the stream completes.
            BlockInfo info = this.blockSplitter.GetNextBlock(true);
            if (info != null)
            {
                WriteBlock(info);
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
