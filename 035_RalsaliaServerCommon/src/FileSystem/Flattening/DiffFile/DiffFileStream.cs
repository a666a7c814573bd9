using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening.DiffFile
{
    /// <summary>
    /// Reads the block index of a diff file: after the header, one little-endian qword for each
    /// block of the file, the block's offset in this diff file, or 0 where this layer does not
    /// hold the block.
    /// </summary>
    public class DiffFileStream
    {
        public static int GetNumberOfBlocks(long fileLen, int blockSize)
        {
            return (int)((fileLen + blockSize - 1) / blockSize);
        }

        /// <summary>
        /// Reads the index from the stream's position, which is the end of the header.
        /// </summary>
        public static IList<BlockPosition> LoadBlockIndex(IFileStream stream, int numberOfBlocks)
        {
            var bytes = new byte[numberOfBlocks * 8];
            int read = 0;
            int count;
            while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0)
            {
                read += count;
            }
            if (read < bytes.Length)
            {
                throw new InvalidDataException("The DiffFile's block index is truncated");
            }
            var index = new List<BlockPosition>(numberOfBlocks);
            for (int i = 0; i < numberOfBlocks; i++)
            {
                index.Add(new BlockPosition(DataUtils.ReadQword(bytes, i * 8)));
            }
            return index;
        }
    }

    /// <summary>
    /// Where a block of a diff file lies in it; 0 when the layer does not hold the block.
    /// </summary>
    public struct BlockPosition
    {
        public BlockPosition(long pos) : this()
        {
            Pos = pos;
        }

        public long Pos { get; private set; }
    }
}
