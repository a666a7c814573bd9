/*
 * Keeps a bounded heap of SIS entries ordered by a comparison that a subclass supplies. Dump then
 * writes each entry as a CSV row with the first cvd, signature, instance count, size and storage
 * saving, followed by sample cvd and path pairs, and closes the writer.
 */
using System.IO;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.SisVisitors
{
    class SavingsVisitor : SisVisitorBase
    {
        private readonly LimitedSizeHeap<SisEntry> list;

        protected SavingsVisitor(int maxElements, TextWriter writer, System.Comparison<SisEntry> comparer) : base(writer)
        {
            list = new LimitedSizeHeap<SisEntry>(maxElements, comparer);
        }

        public override void Visit(SisEntry entry)
        {
            list.Enqueue(entry);
        }

        public override void Dump()
        {
            writer.WriteLine("CvdId,DataSign,FileCount,FileSize(KB),StorageSaving(KB),Entry1: cvdId,Entry1: path,Entry2: cvdId,Entry2: path,...");
            foreach (var entry in list.ReverseSortedValues())
            {
                // The saving counts every instance beyond the first: 4 instances with FileSize
                // 2048 give (4-1)*2048/1024 = 6.
                writer.Write("{0},{1},{2},{3:F1},{4:f1},",
                             entry.cvdInstances != null ? entry.cvdInstances.Elements[0].ToString() : "?",
                             entry.Signature,
                             entry.InstanceCount,
                             entry.FileSize / 1024,
                             (entry.InstanceCount - 1) * entry.FileSize / 1024);
                // Path samples are optional, and when the cvd list is missing the first column
                // shows ? instead.
                if (entry.pathEntries != null)
                {
                    foreach (var sisFileEntry in entry.pathEntries)
                    {
                        writer.Write("{0},{1},",
                            sisFileEntry.cvdId,
                            ServerCvdReport.PathToPrivate(sisFileEntry.path));
                    }
                }
                writer.WriteLine();
            }
            writer.Close();
        }
    }
}
