using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// Counts of one run of manifest processing: what the manifest asked for and what remained to
    /// transfer after dedup, and the size of internally deduplicated data per drive.
    /// </summary>
    public class ProcessingStatistics
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ProcessingStatistics));

        private readonly Dictionary<char, long> internalDedupSize = new Dictionary<char, long>();

        private uint manifestFileCount;
        private ulong manifestFileSize;
        private uint resultFileCount;
        private uint externalDedupFileCount;
        private long externalDedupSize;
        private uint metaDedupFileCount;

        public ulong ResultFileSize { get; private set; }

        public void Init(IStreamingManifest manifest)
        {
            manifestFileCount = manifest.TotalDataCount;
            manifestFileSize = manifest.TotalFileSize;
            resultFileCount = 0;
            ResultFileSize = 0;
            internalDedupSize.Clear();
            externalDedupFileCount = 0;
            externalDedupSize = 0;
            metaDedupFileCount = 0;
        }

        public void RecordResultStatistics(IStreamingWriteManifest result)
        {
            resultFileCount = result.TotalDataCount;
            ResultFileSize = result.TotalFileSize;
        }

        public void LogStatistics()
        {
            logger.InfoFormat("Manifest processing: {0} files ({1} bytes) requested, {2} files ({3} bytes) left to transfer",
                manifestFileCount, manifestFileSize, resultFileCount, ResultFileSize);
            logger.InfoFormat("Dedup: {0} files ({1} bytes) found in store, {2} metadata deduplicated",
                externalDedupFileCount, externalDedupSize, metaDedupFileCount);
        }

        public void AddExternalDedupFile(long size)
        {
            externalDedupFileCount++;
            externalDedupSize += size;
        }

        public void AddMetaDedupFile()
        {
            metaDedupFileCount++;
        }

        public void AddInternalDedupFile(char driveLetter, long size)
        {
            long total;
            internalDedupSize.TryGetValue(driveLetter, out total);
            internalDedupSize[driveLetter] = total + size;
        }

        public Dictionary<char, long> GetInternalDedupSize()
        {
            return internalDedupSize;
        }
    }
}
