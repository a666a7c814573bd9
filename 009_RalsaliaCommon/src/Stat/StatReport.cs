/*
 * Builds multi-line text reports from the shared StatManager<CounterNames> instance: chunk-store
 * cache and negative-table hit ratios, plus download and upload totals with compression savings.
 * Each report reads the counters at call time and keeps no state of its own.
 * ExtractBranchReflectorTransportSavings instead returns raw per-context byte counts and then
 * resets that context's receive counters.
 */
using System.Text;


namespace Ralsalia.Common.Stat
{
    public static class StatReport
    {
        /// <summary>
        /// The single shared instance; every method here reads its counters, and the extract method
        /// also resets some of them.
        /// </summary>
        static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;
        
        public static string GetChunkStoreReport()
        {
            long cacheHits = statMgr.Get(CounterNames.ChuckStoreCacheHits);
            long cacheMiss = statMgr.Get(CounterNames.ChuckStoreCacheMisses);
            long negativeSignaturesHit = statMgr.Get(CounterNames.ChunkStoreNegativeTableHits);
            long negativeSignaturesMiss = statMgr.Get(CounterNames.ChunkStoreNegativeTableMisses);
            StringBuilder outputBuffer = new StringBuilder(512);
            outputBuffer.AppendLine("ChunkStore statistics:");
            outputBuffer.Append("  ChunkStore cache hits: ").AppendLine(StringUtils.FormatNumber(cacheHits));
            outputBuffer.Append("  ChunkStore cache misses: ").AppendLine(StringUtils.FormatNumber(cacheMiss));
            // The ratio passes hits as the part and hits plus misses as the whole, so 30 hits and
            // 10 misses give the percentage of 30 out of 40.
            var rounedHitPrecentage = StatManager<CounterNames>.GetRoundedPercentage(cacheHits, cacheHits + cacheMiss);
            outputBuffer.AppendFormat("  ChunkStore cache hit ratio: {0:F2}%", rounedHitPrecentage).AppendLine();
            outputBuffer.Append("  ChunkStore negative table hits: ").AppendLine(StringUtils.FormatNumber(negativeSignaturesHit));
            outputBuffer.Append("  ChunkStore negative table misses: ").AppendLine(StringUtils.FormatNumber(negativeSignaturesMiss));
            rounedHitPrecentage = StatManager<CounterNames>.GetRoundedPercentage(negativeSignaturesHit, negativeSignaturesHit + negativeSignaturesMiss);
            outputBuffer.AppendFormat("  ChunkStore negative table hit ratio: {0:F2}%", rounedHitPrecentage).AppendLine();
            return outputBuffer.ToString();
        }
        
        public static string GetClientDownloadSavingsReport()
        {
            StringBuilder outputBuffer = new StringBuilder(512);
            outputBuffer.Append("Download statistics:").AppendLine();
            // Byte counts are shown as whole megabytes through integer division, so 1,572,864
            // bytes prints as 1.
            outputBuffer.Append("  Total data (MB): ").Append(StringUtils.FormatNumber(statMgr.Get(CounterNames.TotalBytesToReceive) / (1024 * 1024))).AppendLine();
            long uncompressedTransferSizeBytes = statMgr.Get(CounterNames.TransportUncompressedBytesReceived) / (1024 * 1024);
            long compressedTransferSizeBytes = statMgr.Get(CounterNames.TransportCompressedBytesReceived) / (1024 * 1024);
            outputBuffer.AppendFormat("  Total uncompressed/compressed transfer (MB): {0} / {1}", StringUtils.FormatNumber(uncompressedTransferSizeBytes), StringUtils.FormatNumber(compressedTransferSizeBytes)).AppendLine();
            // These percentages use the raw byte counts, not the truncated megabyte values above.
            var compressionSavingsPrecentage = StatManager<CounterNames>.GetRoundedPercentage(statMgr.Get(CounterNames.TransportCompressedBytesReceived), statMgr.Get(CounterNames.TransportUncompressedBytesReceived));
            var compressionSavingsPrecentageTotal = StatManager<CounterNames>.GetRoundedPercentage(statMgr.Get(CounterNames.TransportCompressedBytesReceived), statMgr.Get(CounterNames.TotalBytesToReceive));
            // Savings are printed as 100 minus the compressed share: if the helper returns 30 for
            // compressed over uncompressed bytes, the line shows 70.00%.
            outputBuffer.AppendFormat("  Compression savings (transport/total): {0:F2}% / {1:F2}%", 100- compressionSavingsPrecentage, 100-compressionSavingsPrecentageTotal).AppendLine();
            long totalFiles = statMgr.Get(CounterNames.ChunkDiffTotalFiles);
            long totalMisses = statMgr.Get(CounterNames.ChunkDiffMissBlocks);
            long totalBlocks = statMgr.Get(CounterNames.ChunkDiffTotalBlocks);
            // hitPrecentage is computed from misses over total blocks. The line prints 100 minus
            // that value as the hit ratio, and the figure in brackets is the miss count out of all
            // blocks.
            var hitPrecentage = StatManager<CounterNames>.GetRoundedPercentage(totalMisses, totalBlocks);
            outputBuffer.AppendFormat("  Chunk-diff total files & hit ratio: {0} / {1:F2}% ({2} out of {3} blocks)", StringUtils.FormatNumber(totalFiles), 100-hitPrecentage, StringUtils.FormatNumber(totalMisses), StringUtils.FormatNumber(totalBlocks)).AppendLine();
            return outputBuffer.ToString();
        }
        public static string GetClientUploadSavingsReport()
        {
            StringBuilder outputBuffer = new StringBuilder(512);
            outputBuffer.Append("Upload statistics:").AppendLine();
            outputBuffer.Append("  Total data (MB): ").Append(StringUtils.FormatNumber(statMgr.Get(CounterNames.TotalBytesToSend) / (1024 * 1024))).AppendLine();
            long uncompressedTransferSizeBytes = statMgr.Get(CounterNames.TransportUncompressedBytesSent) / (1024 * 1024);
            long compressedTransferSizeBytes = statMgr.Get(CounterNames.TransportCompressedBytesSent) / (1024 * 1024);
            outputBuffer.AppendFormat("  Total uncompressed/compressed transfer (MB): {0} / {1}", StringUtils.FormatNumber(uncompressedTransferSizeBytes), StringUtils.FormatNumber(compressedTransferSizeBytes)).AppendLine();
            // Same calculation as the download report, using the sent counters instead.
            var compressionSavingsPrecentage = StatManager<CounterNames>.GetRoundedPercentage(statMgr.Get(CounterNames.TransportCompressedBytesSent), statMgr.Get(CounterNames.TransportUncompressedBytesSent));
            var compressionSavingsPrecentageTotal = StatManager<CounterNames>.GetRoundedPercentage(statMgr.Get(CounterNames.TransportCompressedBytesSent), statMgr.Get(CounterNames.TotalBytesToSend));
            outputBuffer.AppendFormat("  Compression savings (transport/total): {0:F2}% / {1:F2}%", 100-compressionSavingsPrecentage, 100- compressionSavingsPrecentageTotal).AppendLine();
            return outputBuffer.ToString();
        }

        /// <summary>
        /// Returns one context's received compressed bytes as actualTransferSize and uncompressed
        /// bytes as preLzTransferSize. The values are read before the reset below, so they hold the
        /// counts accumulated until this call.
        /// </summary>
        public static void ExtractBranchReflectorTransportSavings(out long preLzTransferSize, out long actualTransferSize, long branchReflectorContext)
        {
            actualTransferSize = statMgr.GetByContext(CounterNames.TransportCompressedBytesReceived, branchReflectorContext);
            preLzTransferSize = statMgr.GetByContext(CounterNames.TransportUncompressedBytesReceived, branchReflectorContext);
            ResetBranchReflectorServerTransportCounters(branchReflectorContext);
        }

        private static void ResetBranchReflectorServerTransportCounters(long branchReflectorContext)
        {
            statMgr.ResetByContext(CounterNames.TransportCompressedBytesReceived, branchReflectorContext);
            statMgr.ResetByContext(CounterNames.TransportUncompressedBytesReceived, branchReflectorContext);
            // TotalBytesToReceive for the context is reset as well, although it is not returned.
            statMgr.ResetByContext(CounterNames.TotalBytesToReceive, branchReflectorContext);
        }
    }
}
