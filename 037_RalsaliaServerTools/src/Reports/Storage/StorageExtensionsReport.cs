/*
 * Report layer that groups every file by its lowercased extension and writes one row per
 * extension. It forwards each file to the wrapped component before doing its own work, and treats
 * diff files exactly like manifest files. On dump it sorts the extension entries and writes the
 * header. It then writes one row plus example columns per entry, and finally sets the base
 * snapshotAlreadyCounted flag.
 */
using System.IO;
using System.Linq;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Reports.Storage
{
    /// <summary>
    /// Decorator class - Printing the space used by each file type (extension).
    /// </summary>
    public class StorageExtensionsReport : ReportBase
    {

        public StorageExtensionsReport(ArgsParser args) : base(args)
        {
        }

        public override string FirstColumnName
        {
            get { return "Extension"; }
        }

        public override void HandleManifestNode(VolumeInformation volumeInformation,
            StorageReports.ExampleFileEntry fileEntry)
        {
            if (this.component != null)
                this.component.HandleManifestNode(volumeInformation, fileEntry);
            // When IsFirstCvdSnapshot is true this is false, and AddFileDataToStatistics then also
            // adds the file to the without-snapshots totals.
            bool counted = !IsFirstCvdSnapshot(fileEntry.SnapshotName);

            string extention = ReportUtils.GetExtension(fileEntry.FilePath).ToLower();

            var extInfo = new ExtensionInformation(extention, argsParser.SamplesNumber);

            // The collection named Extension must already exist in volumeInformation, since
            // GetCurrentDataCollection indexes it directly.
            volumeInformation.AddFileToDataCollection(fileEntry, extInfo, counted, this.FirstColumnName);
            volumeInformation.AddFileDataToStatistics(fileEntry, counted);
        }

        /// <summary>
        /// Collect file extension information.
        /// </summary>
        /// <param name="fileEntry"></param>
        public override void
            HandleDiffFile(VolumeInformation volumeInformation, StorageReports.ExampleFileEntry fileEntry)
        {
            HandleManifestNode(volumeInformation, fileEntry);
        }

        public override string GetFirstColumnValue(ExpressionInformationBase entry)
        {
            // Commas are swapped for semicolons because rows are comma-separated; a file with no
            // extension yields an empty key, shown as 'empty file Extension'.
            string tempValue = entry.GetPrivateinfo().Replace(",", ";");
            return tempValue == ""? "empty file Extension" : tempValue;
        }

        /// <summary>
        /// Write class statistics to file
        /// </summary>
        /// <param name="outputStream"></param>
        public override void DumpVolumeStatisticsInToFile(StreamWriter outputStream, VolumeInformation volumeInformation, string firstColumnName)
        {
            ExpressionInformationBase[] sortedLst =
                SortArray(volumeInformation.GetCurrentDataCollection(firstColumnName).Values.ToArray());
            this.CalculateTotalCounters(volumeInformation, sortedLst);
            string tableEntriesHeader = TableExampleFilesHeader();
            outputStream.WriteLine(GetFirstColumnName() + GetTableHeaderNames() + tableEntriesHeader);
            foreach (ExpressionInformationBase entry in sortedLst)
            {
                DumpEntryInToFile(outputStream, volumeInformation, entry);
                DumpExampleStatisticsInToFile(outputStream, entry);
                outputStream.WriteLine();
            }
            snapshotAlreadyCounted = true;
        }
    }
}
