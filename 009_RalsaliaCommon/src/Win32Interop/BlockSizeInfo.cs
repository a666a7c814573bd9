/*
 * Holds cluster geometry and a file size split into high and low 32-bit words, and computes the
 * space the file takes once rounded up to whole clusters.
 */
using System;

namespace Ralsalia.Common.Win32Interop
{
    [Serializable]
    public class BlockSizeInfo
    {
        public bool ReadResults { get; set; }
        public UInt32 SectorsPerCluster { get; set; }
        public UInt32 BytesPerSector { get; set; }
        public UInt32 FileSizeHigh { get; set; }
        public UInt32 FileSizeLow { get; set; }

        public BlockSizeInfo(bool readResults, UInt32 sectorsPerCluster, UInt32 bytesPerSector, UInt32 fileSizeHigh, UInt32 fileSizeLow)
        {
            ReadResults = readResults;
            SectorsPerCluster = sectorsPerCluster;
            BytesPerSector = bytesPerSector;
            FileSizeHigh = fileSizeHigh;
            FileSizeLow = fileSizeLow;
        }

        public Int64 GetBlockSize()
        {
            // Joins the two words into one 64-bit size; the cast before shifting keeps the high
            // word from being lost.
            var fileSize = ((Int64)FileSizeHigh << 32) | FileSizeLow;
            var clusterSize = GetClusterSize();
            // Rounds up to a whole number of clusters: 5000 bytes with 8 sectors of 512 bytes
            // gives (5000 + 4095) / 4096 = 2 clusters, so 8192. A zero size gives 0, and a zero
            // cluster size throws DivideByZeroException.
            return ((fileSize + clusterSize - 1) / clusterSize) * clusterSize;
        }

        private UInt32 GetClusterSize()
        {
            return SectorsPerCluster * BytesPerSector;
        }
    }
}
