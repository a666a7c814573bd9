using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    /// <summary>
    /// Writes one CSV row for each CVD: its files and their size, and those of them whose data no
    /// other CVD holds. Done closes the writer.
    /// </summary>
    internal class CvdSummaryVisitor : IManifestVisitor
    {
        private readonly MemorySis sis;
        private readonly TextWriter writer;
        private long cvdId;
        private long fileCount;
        private long fileSize;
        private long singleCvdFileCount;
        private long singleCvdFileSize;

        public CvdSummaryVisitor(MemorySis sis, TextWriter writer)
        {
            this.sis = sis;
            this.writer = writer;
            writer.WriteLine("CvdId,FileCount,FileSize,SingleCvdFileCount,SingleCvdFileSize");
        }

        public void StartManifest(long cvdId)
        {
            this.cvdId = cvdId;
            fileCount = fileSize = singleCvdFileCount = singleCvdFileSize = 0;
        }

        public void Visit(ManifestNode node)
        {
            if (node.Type != EntryType.File)
                return;
            var file = (FileEntry)node;
            fileCount++;
            fileSize += file.Size;
            // Small files are not in the store and belong to their CVD alone.
            if (sis.GetUniqueCvdCount(file.DataSignature) <= 1)
            {
                singleCvdFileCount++;
                singleCvdFileSize += file.Size;
            }
        }

        public void EndManifest()
        {
            writer.WriteLine("{0},{1},{2},{3},{4}", cvdId, fileCount, fileSize, singleCvdFileCount, singleCvdFileSize);
        }

        public void Done()
        {
            writer.Close();
        }
    }
}
