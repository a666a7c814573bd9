using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening.DiffFile
{
    /// <summary>
    /// The header of a diff file, which keeps a file as fixed-size blocks that may each come from
    /// another layer: 28 bytes, little-endian, magic "DF" (0x4644) at 0, version at 2, header
    /// size at 4, the file's length at 8, the offset of the first block at 16 and the block size
    /// at 24.
    /// </summary>
    public class DiffFileHeader
    {
        public const int Size = 28;
        public const ushort Magic = 0x4644;
        public const ushort CurrentVersion = 1;

        public DiffFileHeader(long fileLen, int blockSize, long firstBlockOffset)
        {
            FileLen = fileLen;
            BlockSize = blockSize;
            FirstBlockOffset = firstBlockOffset;
        }

        public long FileLen { get; private set; }

        public int BlockSize { get; private set; }

        public long FirstBlockOffset { get; private set; }

        public byte[] ToByteArray()
        {
            var bytes = new byte[Size];
            DataUtils.WriteWord(Magic, bytes, 0);
            DataUtils.WriteWord(CurrentVersion, bytes, 2);
            DataUtils.WriteWord((ushort)Size, bytes, 4);
            DataUtils.WriteQword(FileLen, bytes, 8);
            DataUtils.WriteQword(FirstBlockOffset, bytes, 16);
            DataUtils.WriteDword(BlockSize, bytes, 24);
            return bytes;
        }

        /// <summary>
        /// Reads the header at the stream's position; bytes that are not one throw
        /// InvalidDataException.
        /// </summary>
        public static DiffFileHeader ReadHeader(IFileStream stream)
        {
            var bytes = new byte[Size];
            int read = 0;
            int count;
            while (read < Size && (count = stream.Read(bytes, read, Size - read)) > 0)
            {
                read += count;
            }
            if (read < Size || DataUtils.ReadWord(bytes, 0) != Magic || DataUtils.ReadWord(bytes, 4) != Size)
            {
                throw new System.IO.InvalidDataException("The DiffFile's header is not valid");
            }
            return new DiffFileHeader(DataUtils.ReadQword(bytes, 8), DataUtils.ReadDword(bytes, 24), DataUtils.ReadQword(bytes, 16));
        }
    }
}
