/*
 * Reads one file's diff-format copy from each layer of a machine file system, which is built by
 * mounting a volume's dedup file system and dedup index. For each layer it records the file length
 * from the header and which blocks that layer holds. The constructor does all the reading, so the
 * getters only return what was collected then. Layers are the top-level directories, read in
 * LayerComparer order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.FileSystem.Flattening.DiffFile;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Tools;
using Ralsalia.Server.Tests.Tools.DiffFileAnalayzer;
using Ralsalia.Common;

namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    public class ReadFileFromCvd : IReadFileFromCvd
    {
        private readonly List<BitArray> listOfBitArrays;
        private readonly List<TimeSpan> listOfTimeSpans;
        private readonly IFileSystem fs;
        private long[] fileSizes;
        public ReadFileFromCvd(PvdId pvdId, Volume volume, string fileName)
        {
            listOfBitArrays = new List<BitArray>();
            listOfTimeSpans = new List<TimeSpan>();
            // The flattening file system is wrapped only to reach its underlying file system,
            // where each layer is its own top-level directory.
            fs = new LayeredFileSystem((FlatteningFileSystem)GetCvdFileSystem(pvdId, volume), null).UnderlyingFileSystem;
            ReadUsingFilePath(fileName);

        }

        private void ReadUsingFilePath(string filePath)
        {
            List<string> layerDirectories = fs.ListDirectories(string.Empty);
            fileSizes = new long[layerDirectories.Count];
            // Sorting sets the read order, so slot i of fileSizes belongs to the i-th layer in
            // this order.
            layerDirectories.Sort(LayerComparer.Compare);
            for (int i = 0; i < layerDirectories.Count; i++)
            {
                string layerPrefix = layerDirectories[i];
                string fullFilePath = StringUtils.ConcatPath(layerPrefix, filePath);
                ActualRead(fullFilePath, i);
            }
        }


        private void ActualRead(string fullFilePath, int j)
        {
            // If the file cannot be opened or parsed in a layer, that layer's size stays 0 and no
            // bit array is added, so the bit array list can be shorter than fileSizes.
            try
            {
                using (IFileStream fileStream = fs.OpenFileRead(new FileProperties { path = fullFilePath }))
                {
                    BitArray bitArray = new BitArray(100);
                    DiffFileHeader diffHeader = DiffFileHeader.ReadHeader(fileStream);
                    fileSizes[j] = diffHeader.FileLen;
                    // The block count comes from the header's length and block size and sets how
                    // many index entries are read.
                    int numberOfBlocks = DiffFileStream.GetNumberOfBlocks(diffHeader.FileLen, diffHeader.BlockSize);
                    IList<BlockPosition> blockIndex = DiffFileStream.LoadBlockIndex(fileStream, numberOfBlocks);
                    for (int currBlockIdx = 0; currBlockIdx < blockIndex.Count; currBlockIdx++)
                    {
                        BlockPosition blockPos = blockIndex[currBlockIdx];
                        // Position 0 marks a block absent from this layer. For example, positions
                        // 0, 512, 0 give bits false, true, false.
                        bitArray[currBlockIdx] = blockPos.Pos == 0 ? false : true;
                    }
                    listOfBitArrays.Add(bitArray);
                }
            }
            catch(Exception)
            {
                return;
            }
        }

        private IFlatteningFileSystem GetCvdFileSystem(PvdId pvdId, Volume volume)
        {
            IFileSystem baseFileSystem = ManagementEnvironment.GetVolumeMounter()
                .MountDedupFileSystem(volume);
            IDedupIndex dedupIndex = ManagementEnvironment.GetVolumeMounter()
                .MountDedupIndex(volume);
            RealServerCommonEnvironment environment = ToolsEntryPoint.CommonEnvironment;
            return CvdAccessor
                .CreateMachineFileSystem(environment, pvdId, volume, baseFileSystem, dedupIndex);
        }

        public List<BitArray> GetDiffFileHeaderList()
        {
            return listOfBitArrays;
        }

        public List<TimeSpan> GetTimeSpansList()
        {
            return listOfTimeSpans;
        }

        public long[] GetFileSizes() 
        {
            return fileSizes;
        }
    }
}
