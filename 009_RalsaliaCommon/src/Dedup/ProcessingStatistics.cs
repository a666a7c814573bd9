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

        public ulong ResultFileSize { get; private set; }

        public void Init(IStreamingManifest manifest)
        {
            manifestFileCount = manifest.TotalDataCount;
            manifestFileSize = manifest.TotalFileSize;
            resultFileCount = 0;
            ResultFileSize = 0;
            internalDedupSize.Clear();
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
        }

        public Dictionary<char, long> GetInternalDedupSize()
        {
            return internalDedupSize;
        }
    }
}
