/*
 * Counts every SIS entry and its total size, while keeping up to maxElements entries in a
 * LimitedSizeHeap ordered by file size. Dump then writes these entries as CSV, with their cvd ids
 * and sample paths, followed by a totals line, and closes the writer.
 */
using Ralsalia.Server.Tools.Reports.Sis;
using System.IO;

namespace Ralsalia.Server.Tools.Reports.SisVisitors
{
    class LargestEntriesVisitor : SisVisitorBase
    {
        private long VisitedEntries { get; set; }
        private long TotalFileSize { get; set; }

        readonly LimitedSizeHeap<SisEntry> list;

        public LargestEntriesVisitor(int maxElements, TextWriter writer) : base(writer)
        {
            // The comparer returns -1 when left is larger, 1 when it is smaller, and 0 for equal
            // sizes.
            list = new LimitedSizeHeap<SisEntry>(maxElements, (left, right) =>
                                                              left.FileSize < right.FileSize
                                                                  ? 1
                                                                  : (left.FileSize > right.FileSize ? -1 : 0));
            TotalFileSize = 0;
        }

        public override void Visit(SisEntry entry)
        {
            VisitedEntries++;
            TotalFileSize += entry.FileSize;
            list.Enqueue(entry);
         
        }

        /// <summary>
        /// Closes the writer at the end, so call it once, after all visits.
        /// </summary>
        public override void Dump()
        {
            writer.WriteLine("FileSize(MB),CvdPointers,FileSign,CvdIds,Entry1: cvdId,Entry1: path,Entry2: cvdId,Entry2: path,...");
            foreach (SisEntry entry in list.ReverseSortedValues())
            {
                writer.Write("{0:F1},{1},{2},",entry.FileSize/(1024.0*1024), entry.InstanceCount, entry.Signature);
                if (entry.cvdInstances != null)
                    foreach (var cvdId in entry.cvdInstances)
                    {
                        int toWrite = (int)cvdId;
                        writer.Write("{0};", toWrite);
                    }
                writer.Write(",");
                if (entry.pathEntries != null)
                    foreach (SisFileEntry se in entry.pathEntries)
                        writer.Write("{0},{1},", se.cvdId, ServerCvdReport.PathToPrivate(se.path));
                writer.WriteLine();
            }
            // TotalFileSize/(1048576) is long division, so the fraction is dropped: 1572864 bytes
            // gives 1, printed as "1.0".
            writer.WriteLine("TotalUniqueFileSize(MB):,{0:F1},UniqueFileCount:,{1}", TotalFileSize/(1048576), VisitedEntries);
            writer.Close();
        }
    }
}
