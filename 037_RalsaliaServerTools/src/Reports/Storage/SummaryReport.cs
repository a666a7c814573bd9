/*
 * Innermost report layer that buckets files by size into fixed ranges and writes a summary table.
 * Each manifest file is labelled with its range and added both to that range's row and to the
 * volume totals; diff files are ignored. The dump first writes a block of volume-wide figures with
 * snapshot percentages. It then writes one row per range, sorted ascending by a representative
 * file size, without the example columns the other layers add.
 */
using System;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Reports.Storage
{
    /// <summary>
    /// Decorator class - Printing the space used for each file size.
    /// </summary>
    public class SummaryReport : ReportBase
    {
        /// <summary>
        /// Eleven ascending bounds from 0 to 30 GB give ten closed-open ranges plus an open top
        /// range. The 5L and 30L literals force long arithmetic, since 5 * 1024 * 1024 * 1024 does
        /// not fit in int.
        /// </summary>
        private readonly long[] sizeHistogram = new[] { 0L, 1024, 10 * 1024, 100*1024, 1024 * 1024, 10 * 1024 * 1024, 50 * 1024 * 1024,
                100 * 1024 * 1024, 1024 * 1024 * 1024, 5L * 1024 * 1024 * 1024, 30L * 1024 * 1024 * 1024 };

        public SummaryReport(ArgsParser args) : base(args)
        {
        }

        public override string FirstColumnName
        {
            get { return "File Size"; }
        }

        public override string OutputFilename
        {
            get
            {
                return "Summary";
            }
        }

        /// <summary>
        /// Returns the label of the range with bounds[i] &lt;= size &lt; bounds[i+1]; for 5000
        /// bytes that is the 1024 to 10240 range. Sizes of 30 GB or more, and negative sizes, fall
        /// through to the open top range label.
        /// </summary>
        private string GetFileSizeRange(long fileSize)
        {
            for (int i = 0; i < sizeHistogram.Count() - 1; i++)
            {
                if (fileSize >= sizeHistogram[i] && fileSize < sizeHistogram[i + 1])
                {
                    return string.Format("x >= {0} and x < {1}", ReportUtils.NiceFileSizeFormat(sizeHistogram[i]), ReportUtils.NiceFileSizeFormat(sizeHistogram[i + 1]));
                }
            }
            return string.Format("x >= {0}", ReportUtils.NiceFileSizeFormat(sizeHistogram[sizeHistogram.Count() - 1]));
        }

        public override void HandleManifestNode(VolumeInformation volumeInformation,
            StorageReports.ExampleFileEntry fileEntry)
        {
            if (this.component != null)
                this.component.HandleManifestNode(volumeInformation, fileEntry);

            bool counted = !IsFirstCvdSnapshot(fileEntry.SnapshotName);
            // Lowercased so the label doubles as the row key.
            string fileSizeRange = GetFileSizeRange(fileEntry.FileSize).ToLower();

            var fileSizeInfo = new FileSizeInformation(fileSizeRange, argsParser.SamplesNumber);

            volumeInformation.AddFileToDataCollection(fileEntry, fileSizeInfo, counted,
                this.FirstColumnName);
            volumeInformation.AddFileDataToStatistics(fileEntry, counted);
        }

        public override void HandleDiffFile(VolumeInformation volumeInformation,
            StorageReports.ExampleFileEntry fileEntry)
        {
            // No need to count different files.
        }

        public override string GetFirstColumnValue(ExpressionInformationBase entry)
        {
            return entry.GetPrivateinfo().Replace(",", ";");
        }

        /// <summary>
        /// Write class statistics to file
        /// </summary>
        /// <param name="outputStream"></param>
        public override void DumpVolumeStatisticsInToFile(StreamWriter outputStream, VolumeInformation volumeInformation,
            string firstColumnName)
        {
            ExpressionInformationBase[] sortedLst =
                SortArray(volumeInformation.GetCurrentDataCollection(firstColumnName).Values.ToArray());
            // CalculateTotalCounters runs on the sorted entries before the totals block is written
            // from volumeInformation.
            this.CalculateTotalCounters(volumeInformation, sortedLst);
            WriteTableHeaders(outputStream, volumeInformation);
            outputStream.WriteLine(GetFirstColumnName() + GetTableHeaderNames());
            foreach (ExpressionInformationBase entry in sortedLst)
            {
                DumpEntryInToFile(outputStream, volumeInformation, entry);
                outputStream.WriteLine();
            }
            // Sets the base flag once the table is written, as the other layers do.
            snapshotAlreadyCounted = true;
        }

        /// <summary>
        /// Writes the volume-wide block as comma-separated lines; any exception is printed to the
        /// console and the rest of the dump still proceeds.
        /// </summary>
        protected void WriteTableHeaders(StreamWriter outputStream, VolumeInformation volumeInformation)
        {
            try
            {
                outputStream.WriteLine("Storage statistics:");
                // The literal commas split each label and value into separate CSV columns.
                outputStream.WriteLine("Number of Cvds:, {0}", ReportUtils.NiceMathSizeFormat(volumeInformation.NumberOfCvds));
                outputStream.WriteLine("Number of snapshots:, {0}", ReportUtils.NiceMathSizeFormat(volumeInformation.TotalSnapshots));
                outputStream.WriteLine("\n,Statistics without snapshots:,Statistics with snapshots:, Snapshot %");
                outputStream.WriteLine("File count (pre dedup):, {0}, {1}, {2:F2}",
                    volumeInformation.TotalFileCount, volumeInformation.TotalFileCountWithSnapshots,
                    CalculatePresentage(volumeInformation.TotalFileCount, volumeInformation.TotalFileCountWithSnapshots));
                outputStream.WriteLine("Files size (pre dedup in GB):, {0:F2}, {1:F2}, {2:F2}",
                    volumeInformation.TotalFileSize * 1.0 / ReportUtils.OneGb,
                    volumeInformation.TotalFileSizeWithSnapshots * 1.0 / ReportUtils.OneGb,
                    CalculatePresentage(volumeInformation.TotalFileSize, volumeInformation.TotalFileSizeWithSnapshots));
                outputStream.WriteLine("File Count (post dedup):, {0},{1}, {2:F2}",
                    volumeInformation.TotalUniqueFileCount, volumeInformation.TotalUniqueFileCountWithSnapshots,
                    CalculatePresentage(volumeInformation.TotalUniqueFileCount, volumeInformation.TotalUniqueFileCountWithSnapshots));
                outputStream.WriteLine("Files size (post dedup in GB):, {0:F2},{1:F2}, {2:F2}",
                    volumeInformation.TotalUniqueFileSize * 1.0 / ReportUtils.OneGb,
                    volumeInformation.TotalUniqueFileSizeWithSnapshots * 1.0 / ReportUtils.OneGb,
                    CalculatePresentage(volumeInformation.TotalUniqueFileSize, volumeInformation.TotalUniqueFileSizeWithSnapshots));
                outputStream.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Percent of the with-snapshots total that is not in the without-snapshots total: 80 and
        /// 100 give 20.0, and a zero denominator gives 0.0.
        /// </summary>
        private double CalculatePresentage(long numerator, long denominator)
        {
            if (denominator == 0)
                return 0.0;
            return (denominator - numerator)*100.0/denominator;
        }

        #region Overrides of ReportBase

        /// <summary>
        /// Sorts in place, ascending by GetFileSize. If the comparison throws, for example from
        /// GetFileSize's division, the error is reported and base.SortArray is used instead.
        /// </summary>
        public override ExpressionInformationBase[] SortArray(ExpressionInformationBase[] sortedList)
        {
            try
            {
                Array.Sort(sortedList, (first, second) =>
                {
                    long fileSizeFirst = GetFileSize(first);
                    long fileSizeSecond = GetFileSize(second);
                    if (fileSizeFirst < fileSizeSecond)
                    {
                        return -1;
                    }
                    if (fileSizeFirst > fileSizeSecond)
                    {
                        return 1;
                    }
                    return 0;
                });
                return sortedList;
            }
            catch (Exception ex)
            {
                argsParser.Message(true, "{0}", ex);
                return base.SortArray(sortedList);
            }
        }

        /// <summary>
        /// Uses the size of the first non-null example file. With no such example it falls back to
        /// the integer average TotalFileSize / TotalFileCount, which throws DivideByZeroException
        /// when the count is zero.
        /// </summary>
        private static long GetFileSize(ExpressionInformationBase informationBase)
        {
            var fileEntries = informationBase.Examples;
            foreach (StorageReports.ExampleFileEntry fileEntry in fileEntries)
            {
                if (fileEntry != null)
                {
                    return fileEntry.FileSize;
                }
            }
            return informationBase.TotalFileSize / informationBase.TotalFileCount;
        }

        #endregion
    }
}
