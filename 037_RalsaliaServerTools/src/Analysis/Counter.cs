/*
 * Tracks the running minimum, maximum, total and sample count of a stream of long values.
 * CumulativeData feeds four such counters from each SubTransaction it processes: file count, data
 * size, post-dedup size and actual transfer size. Each counter therefore has the same SampleCount
 * as the CumulativeData that owns it.
 */
using System;

namespace Ralsalia.Server.Tools.Analysis
{
    class Counter
    {
        public long Min { get; private set; }
        public long Max { get;private set; }
        public long Total { get; private set; }
        public long SampleCount { get; private set; }
        public long Avg { get { return AnalysisUtils.SafeDivide(Total, SampleCount); } }
        public Counter()
        {
            // Min starts at long.MaxValue so the first sample always replaces it; until a sample
            // arrives, Min reads as long.MaxValue.
            Min = long.MaxValue;
            Max = 0;
            Total = 0;
        }

        public void Process(long val)
        {
            Min = Math.Min(Min, val);
            Total += val;
            Max = Math.Max(Max, val);
            SampleCount++;
        }
    }

    class CumulativeData
    {
        public long SampleCount { get; private set; }
        public Counter TotalFiles = new Counter(),TotalDataSize = new Counter(),PostDedupSize = new Counter(),ActualTransferSize = new Counter();

        public CumulativeData()
        {

        }

        /// <summary>
        /// Processes the given SubTransaction as the first sample, so each counter starts with
        /// SampleCount 1.
        /// </summary>
        public CumulativeData(SubTransaction subTransaction):this()
        {
            Process(subTransaction);
        }

        public void Process(SubTransaction subTransaction)
        {
            TotalFiles.Process(subTransaction.NumFiles);
            TotalDataSize.Process(subTransaction.DataSize);
            PostDedupSize.Process(subTransaction.PostDedupDataSize);
            ActualTransferSize.Process(subTransaction.ActualTransfer);
            SampleCount++;
        }
    }
}
