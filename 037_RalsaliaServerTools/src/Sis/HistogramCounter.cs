using System.Text;

namespace Ralsalia.Server.Tools.Sis
{
    /// <summary>
    /// Counts values into buckets split at the given bounds: below the first bound, from each
    /// bound up to the next, and from the last bound up.
    /// </summary>
    public class HistogramCounter
    {
        private readonly long[] bounds;
        private readonly long[] counts;

        public HistogramCounter(long[] bounds)
        {
            this.bounds = bounds;
            counts = new long[bounds.Length + 1];
        }

        public void Add(long value)
        {
            int bucket = 0;
            while (bucket < bounds.Length && value >= bounds[bucket])
            {
                bucket++;
            }
            counts[bucket]++;
        }

        /// <summary>
        /// One line a bucket, each beginning with the indent: its range, its count and its share
        /// of all counted values.
        /// </summary>
        public string Print(string indent)
        {
            long total = 0;
            foreach (long count in counts)
            {
                total += count;
            }
            var text = new StringBuilder();
            for (int i = 0; i < counts.Length; i++)
            {
                string range = i == 0 ? "x < " + Format(bounds[0])
                    : i == bounds.Length ? "x >= " + Format(bounds[i - 1])
                    : Format(bounds[i - 1]) + " <= x < " + Format(bounds[i]);
                text.AppendFormat("{0}{1}: {2} ({3:F2}%)", indent, range, counts[i], total == 0 ? 0 : counts[i] * 100.0 / total).AppendLine();
            }
            return text.ToString();
        }

        protected virtual string Format(long bound)
        {
            return bound.ToString();
        }
    }

    /// <summary>
    /// A histogram of sizes in bytes, its bounds printed as sizes (KB, MB...).
    /// </summary>
    public class SizeHistogramCounter : HistogramCounter
    {
        public SizeHistogramCounter(long[] bounds) : base(bounds)
        {
        }

        protected override string Format(long bound)
        {
            return Reports.ReportUtils.NiceFileSizeFormat(bound);
        }
    }
}
