/*
 * Builds a CSV breakdown of manifest files grouped into entries whose key column is defined by
 * subclasses. Visit adds every file node to the overall totals. Each Entry in EntryList tracks
 * per-key counts and sizes, unique-file figures from the shared MemorySis, and a bounded sample of
 * instances tagged with CurrentCvdId. Dump sorts the entries by unique size, writes one row for
 * each and then closes the writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    using Common = Ralsalia.Common;

    public abstract class ManifestVisitor
    {
        private readonly int maxInstancePerEntry;

        /// <summary>
        /// Overall file count and byte total; they are the denominators of FileCount% and FileSize%
        /// and are cleared only by Reset.
        /// </summary>
        private long totalFileCount;
        private long totalFileSize;

        protected abstract string GetFirstColumnName();
        protected abstract string GetFirstColumnValue(Entry entry);

        public int MaxInstancePerEntry
        {
            get { return maxInstancePerEntry; }
        }

        protected Dictionary<String, Entry> EntryList { get; private set; }

        private MemorySis GlobalSis { get; set; }

        public long CurrentCvdId { get; set; }
        protected ManifestVisitor(MemorySis sis, int maxInstancePerEntry)
        {
            Reset();
            this.maxInstancePerEntry = maxInstancePerEntry;
            GlobalSis = sis;
        }

        public void Reset()
        {
            // Keys that differ only in letter case share one Entry.
            EntryList = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            totalFileCount = 0;
            totalFileSize = 0;
        }

        public virtual void Visit(ManifestNode node)
        {

            if (node.Type != Common.Manifest.EntryType.File)
            {
                return;
            }
            var f = (Common.Manifest.FileEntry)node;
            totalFileCount++;
            totalFileSize += f.Size;
        }


        public void Dump(TextWriter awriter)
        {
            awriter.WriteLine(GetFirstColumnName() +
                              ",FileCount,FileCount%,FileSize,FileSize%,UniqueFileCount,UniqueFileSize,UniqueFileSize%,Entry1: cvdId,Entry1: path,Entry1: size,Entry2: cvdId,Entry2: path,Entry2: size), ...");

            var arr = EntryList.Values.ToArray();
            // Orders entries by descending UniqueFileSize: the comparison returns 1 when x is
            // smaller, so an entry with 30 unique bytes is written before one with 10.
            Array.Sort(arr, (x, y) => x.UniqueFileSize < y.UniqueFileSize ? 1 : x.UniqueFileSize > y.UniqueFileSize ? -1 : 0);
            var sisSummary = GlobalSis.GetStatistics();
            foreach (var entry in arr)
            {
                // Percentages use double arithmetic, so an entry holding 25 of 200 files shows
                // 12.5000 in FileCount%; UniqueFileSize% is measured against the SIS total unique
                // size rather than totalFileSize.
                awriter.Write("{0},{1},{2:F4},{3},{4:F3},{5},{6},{7:F2},",
                              GetFirstColumnValue(entry),
                              entry.TotalFileCount, 100.0*entry.TotalFileCount/totalFileCount,
	                          entry.TotalFileSize,  100.0*entry.TotalFileSize/totalFileSize,
	                          entry.UniqueFileCount,
                              entry.UniqueFileSize, 100.0*entry.UniqueFileSize/sisSummary.TotalUniqueSize);
                foreach (var fileEntry in entry.sampleEntryList.ReverseSortedValues())
                {
                    // Each sample becomes a cvdId, path and size triple; commas in the path are
                    // turned into semicolons so they do not split the CSV columns.
                    awriter.Write("{0},{1},{2},", fileEntry.Key, ServerCvdReport.PathToPrivate(fileEntry.Value.Path.Replace(',', ';')), fileEntry.Value.Size);
                }
                awriter.WriteLine();

            }
            // The writer is closed here, so a given writer can receive only one Dump.
            awriter.Close();
        }

        protected class Entry
        {
            public readonly LimitedSizeHeap<KeyValuePair<long, Common.Manifest.FileEntry>> sampleEntryList;
            private readonly ManifestVisitor parent;

            public long TotalFileCount { get; private set; }
            public long TotalFileSize { get; private set; }
            public long UniqueFileCount { get; private set; }
            public long UniqueFileSize { get; private set; }

            protected Entry(ManifestVisitor parent, int maxInstances)
            {
                sampleEntryList = new LimitedSizeHeap<KeyValuePair<long, Common.Manifest.FileEntry>>(maxInstances, (left, right) => left.Value.Size < right.Value.Size ? 1 : left.Value.Size > right.Value.Size ? -1 : 0);
                this.parent = parent;
                TotalFileCount = 0;
                TotalFileSize = 0;
                UniqueFileCount = 0;
                UniqueFileSize = 0;
            }

            public void Add(Common.Manifest.FileEntry entry)
            {
                // The sample is tagged with whichever cvd is current when the file is added.
                sampleEntryList.Enqueue(new KeyValuePair<long, Common.Manifest.FileEntry>(parent.CurrentCvdId, entry));
                TotalFileCount++;
                TotalFileSize += entry.Size;
                if (IsUniqueFile(entry.DataSignature))
                {
                    UniqueFileCount++;
                    UniqueFileSize += entry.Size;
                }
            }


            private bool IsUniqueFile(Common.Signatures.Signature sig)
            {
                // A file counts as unique when the global SIS reports a count of 1 for its data
                // signature.
                return parent.GlobalSis.GetUniqueCount(sig) == 1;
            }
        }
    }
}
