using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem.Flattening.DiffFile
{
    /// <summary>
    /// Merges a layer's diff file into the diff file of the layer under it: each block the upper
    /// file holds replaces the lower file's (or is added at its end, each block taking its full
    /// size), and the lower file takes the upper file's length. Where the lower file's index has no room for the blocks of a longer
    /// file, the blocks in the way move to its end.
    /// </summary>
    public class DiffFileMerger : IDiffFileMerger
    {
        public void Merge(Signature srcSig, IFileStream srcStream, IFileStream dstStream, IQueueStatus queueStatus)
        {
            srcStream.Seek(0);
            DiffFileHeader source = DiffFileHeader.ReadHeader(srcStream);
            dstStream.Seek(0);
            DiffFileHeader target = DiffFileHeader.ReadHeader(dstStream);
            if (source.BlockSize != target.BlockSize)
            {
                throw new InvalidDataException(string.Format("Cannot merge diff files of block sizes {0} and {1}", source.BlockSize, target.BlockSize));
            }
            int blocks = DiffFileStream.GetNumberOfBlocks(source.FileLen, source.BlockSize);
            IList<BlockPosition> sourceIndex = DiffFileStream.LoadBlockIndex(srcStream, blocks);
            int targetBlocks = DiffFileStream.GetNumberOfBlocks(target.FileLen, target.BlockSize);
            List<BlockPosition> targetIndex = new List<BlockPosition>(DiffFileStream.LoadBlockIndex(dstStream, targetBlocks));
            while (targetIndex.Count < blocks)
            {
                targetIndex.Add(new BlockPosition(0));
            }

            long firstBlockOffset = Math.Max(target.FirstBlockOffset, DiffFileHeader.Size + (long)targetIndex.Count * DiffFileStream.BlockPositionSize);
            var block = new byte[source.BlockSize];
            foreach (BlockPosition position in targetIndex)
            {
                if (position.Pos != 0 && position.Pos < firstBlockOffset)
                {
                    queueStatus.ThrowIfShouldStop();
                    ReadAt(dstStream, position.Pos, block);
                    position.Pos = Math.Max(dstStream.Length, firstBlockOffset);
                    WriteAt(dstStream, position.Pos, block, block.Length);
                }
            }
            for (int i = 0; i < blocks; i++)
            {
                if (sourceIndex[i].Pos == 0)
                {
                    continue;
                }
                queueStatus.ThrowIfShouldStop();
                ReadAt(srcStream, sourceIndex[i].Pos, block);
                if (targetIndex[i].Pos == 0)
                {
                    targetIndex[i].Pos = Math.Max(dstStream.Length, firstBlockOffset);
                }
                WriteAt(dstStream, targetIndex[i].Pos, block, block.Length);
            }

            var indexBytes = new byte[targetIndex.Count * DiffFileStream.BlockPositionSize];
            for (int i = 0; i < targetIndex.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(targetIndex[i].Pos), 0, indexBytes, i * DiffFileStream.BlockPositionSize, DiffFileStream.BlockPositionSize);
            }
            WriteAt(dstStream, DiffFileHeader.Size, indexBytes, indexBytes.Length);
            byte[] header = new DiffFileHeader(source.FileLen, source.BlockSize, firstBlockOffset).ToByteArray();
            WriteAt(dstStream, 0, header, header.Length);
        }

        /// <summary>
        /// A block, its room past the file's end zeroed: each block takes its full size.
        /// </summary>
        private static void ReadAt(IFileStream stream, long position, byte[] buffer)
        {
            stream.Seek(position);
            int read = 0;
            int count;
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += count;
            }
            Array.Clear(buffer, read, buffer.Length - read);
        }

        private static void WriteAt(IFileStream stream, long position, byte[] buffer, int length)
        {
            stream.Seek(position);
            stream.Write(buffer, 0, length);
        }
    }
}
