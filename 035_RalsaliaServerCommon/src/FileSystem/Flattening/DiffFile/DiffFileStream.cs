using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening.DiffFile
{
    /// <summary>
    /// The layout of a diff file: its header, then its block index (each block's position in the
    /// file, a little-endian long, zero for a block this layer does not hold), then the blocks held
    /// from the header's first block offset on.
    /// </summary>
    public class DiffFileStream
    {
        public const int BlockPositionSize = 8;

        public static int GetNumberOfBlocks(long fileLen, int blockSize)
        {
            return (int)((fileLen + blockSize - 1) / blockSize);
        }

        /// <summary>
        /// Reads the index of a diff file's blocks, after its header.
        /// </summary>
        public static IList<BlockPosition> LoadBlockIndex(IFileStream stream, int numberOfBlocks)
        {
            var bytes = new byte[numberOfBlocks * BlockPositionSize];
            stream.Seek(DiffFileHeader.Size);
            int read = 0;
            int count;
            while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0)
            {
                read += count;
            }
            if (read < bytes.Length)
            {
                throw new InvalidDataException("The DiffFile's block index is cut short");
            }
            var index = new List<BlockPosition>(numberOfBlocks);
            for (int i = 0; i < numberOfBlocks; i++)
            {
                index.Add(new BlockPosition(BitConverter.ToInt64(bytes, i * BlockPositionSize)));
            }
            return index;
        }
    }

    /// <summary>
    /// Where a block of a diff file is in the file; zero where the file does not hold it.
    /// </summary>
    public class BlockPosition
    {
        public BlockPosition(long pos)
        {
            Pos = pos;
        }

        public long Pos { get; set; }
    }
}
