/*
 * Writes each BlockInfo to a cache stream as soon as it is supplied, relying on the base class for
 * the invalid-then-valid header flag and for closing the stream.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Encodes Blockinfo objects to an output stream.
    /// </summary>
    public class SignatureCacheBlockToBlockEncoder : SignatureCacheEncoderBase
    {
        public SignatureCacheBlockToBlockEncoder(IFileStream outputStream)
            : base(outputStream)
        {
        }

        /// <summary>
        /// Does nothing once the stream is null, which happens after disposal or after a failed
        /// creation in the base class.
        /// </summary>
        public void ProcessBlock(BlockInfo info)
        {
            if (outputStream != null)
            {
                WriteBlock(info);
            }
        }

        private void WriteBlock(BlockInfo block)
        {
            if (outputStream != null)
            {
                byte[] outputBlock = BlockInfoEncoder.EncodeBlock(block);
                outputStream.Write(outputBlock, 0, outputBlock.Length);
            }
        }
    }
}
