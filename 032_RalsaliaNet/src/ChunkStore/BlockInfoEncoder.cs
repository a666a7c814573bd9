using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// The cached form of a fixed-size block: its signature's 16 bytes.
    /// </summary>
    public static class BlockInfoEncoder
    {
        public const int BlockInfoLength = Signature.Length;

        public static byte[] EncodeBlock(BlockInfo block)
        {
            return block.Signature.Bytes;
        }
    }
}
