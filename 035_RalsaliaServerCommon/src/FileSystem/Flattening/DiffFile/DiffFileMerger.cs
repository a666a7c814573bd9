using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        private const int IndexEntrySize = 8;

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
            List<long> sourceIndex = DiffFileStream.LoadBlockIndex(srcStream, blocks).Select(p => p.Pos).ToList();
            int targetBlocks = DiffFileStream.GetNumberOfBlocks(target.FileLen, target.BlockSize);
            List<long> targetIndex = DiffFileStream.LoadBlockIndex(dstStream, targetBlocks).Select(p => p.Pos).ToList();
            while (targetIndex.Count < blocks)
            {
                targetIndex.Add(0);
            }

            long firstBlockOffset = Math.Max(target.FirstBlockOffset, DiffFileHeader.Size + (long)targetIndex.Count * IndexEntrySize);
            var block = new byte[source.BlockSize];
            for (int i = 0; i < targetIndex.Count; i++)
            {
                if (targetIndex[i] != 0 && targetIndex[i] < firstBlockOffset)
                {
                    queueStatus.ThrowIfShouldStop();
                    ReadAt(dstStream, targetIndex[i], block);
                    targetIndex[i] = Math.Max(dstStream.Length, firstBlockOffset);
                    WriteAt(dstStream, targetIndex[i], block, block.Length);
                }
            }
            for (int i = 0; i < blocks; i++)
            {
                if (sourceIndex[i] == 0)
                {
                    continue;
                }
                queueStatus.ThrowIfShouldStop();
                ReadAt(srcStream, sourceIndex[i], block);
                if (targetIndex[i] == 0)
                {
                    targetIndex[i] = Math.Max(dstStream.Length, firstBlockOffset);
                }
                WriteAt(dstStream, targetIndex[i], block, block.Length);
            }

            var indexBytes = new byte[targetIndex.Count * IndexEntrySize];
            for (int i = 0; i < targetIndex.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(targetIndex[i]), 0, indexBytes, i * IndexEntrySize, IndexEntrySize);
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
