namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
    using System;
    using Ralsalia.Server.Tools.Reports;

    /// <summary>
    /// A class that represents histogram
    /// </summary>
    public class Histogram
    {
        /// <summary>
        /// A single bin of the histogram
        /// </summary>
        private class HistogramEntry
        {
            /// <summary>
            /// Returns the number of entries falls between this bin and its predecessor 
            /// </summary>
            public long EntryCount
            {
                get;
                private set;
            }

            /// <summary>
            /// Returns the sum of the values  of the entries falls between this bin and its predecessor 
            /// </summary>
            public long Sum
            {
                get;
                private set;
            }

            /// <summary>
            /// Returns the max values of the bins
            /// </summary>
            public long MaxValue
            {
                get;
                private set;
            }

            /// <summary>
            /// Ctor
            /// </summary>
            /// <param name="maxValue"></param>
            public HistogramEntry(long maxValue)
            {
                this.MaxValue = maxValue;
                this.EntryCount = 0;
                this.Sum = 0;
            }

            /// <summary>
            /// Add a value to the statistic
            /// </summary>
            /// <param name="value">The value to add</param>
            public void Add(long value)
            {
                this.Sum += value;
                this.EntryCount = this.EntryCount + 1;
            }
        }

        /// <summary>
        /// Bins are kept in ascending MaxValue order; each bin holds values above the previous
        /// bin's MaxValue up to its own.
        /// </summary>
        private readonly Histogram.HistogramEntry[] entries;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="bins"></param>
        public Histogram(long[] bins)
        {
            this.entries = new Histogram.HistogramEntry[bins.Length];
            // Sorts the caller's array in place, so the caller sees its bins reordered.
            Array.Sort(bins);
            for (int ix = 0; ix < bins.Length; ++ix)
            {
                this.entries[ix] = new Histogram.HistogramEntry(bins[ix]);
            }
        }

        /// <summary>
        /// Add a value to the statistic
        /// </summary>
        /// <param name="value">The value to add</param>
        public void Add(long value)
        {
            for (int ix = 0; ix < this.entries.Length; ++ix)
            {
                // Values larger than the largest bin are dropped silently. For example, with bins
                // {1024, 10240}, 5000 lands in the second bin and 20000 in none.
                if (value <= this.entries[ix].MaxValue)
                {
                    this.entries[ix].Add(value);
                    return;
                }
            }
        }

        /// <summary>
        /// Build a string of all entries in this histogram
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The names are swapped: total sums the values and totalSum counts the entries. The
            // percentage columns below use them accordingly.
            long total = 0, totalSum = 0;
            for (int ix = 0; ix < this.entries.Length; ++ix)
            {
                total += this.entries[ix].Sum;
                totalSum += this.entries[ix].EntryCount;
            }

            string res = "MaxValue, EntryCount, Sum, Average, %Entries, %Sum\n";
            for (int ix = 0; ix < this.entries.Length; ++ix)
            {
                // When no value was added, both totals are zero and the percentage columns print
                // as NaN from double division, not as an exception.
                res += string.Format("(x <= {0}), {1}, {2}, {3}, {4:F2}, {5:F2} \n",
                        ReportUtils.NiceFileSizeFormat(this.entries[ix].MaxValue),
                        this.entries[ix].EntryCount,
                        this.entries[ix].Sum,
                        this.entries[ix].EntryCount == 0
                            ? "Nan"
                            : ((double)this.entries[ix].Sum / this.entries[ix].EntryCount).ToString("F2"),
                        this.entries[ix].EntryCount * 100.0 / totalSum,
                        this.entries[ix].Sum * 100.0 / total);
            }

            return res;
        }
    }
}
