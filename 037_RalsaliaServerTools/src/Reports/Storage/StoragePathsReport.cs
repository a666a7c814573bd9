/*
 * Report layer that charges each file to every folder prefix of its parent path, so a row exists
 * for the drive root and for each deeper folder up to a depth cap. Folder names are normalised so
 * that per-user and Program Files trees merge. The folder after Users or Documents and settings
 * becomes %USER%, and either Program Files folder becomes %Program Files%. Running unique-file
 * totals, gathered from root-level additions only, are the denominators for the percentage
 * columns. They are reset after each dump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Reports.Storage
{
    /// <summary>
    /// Decorator class - Printing the space used by storage paths.
    /// </summary>
    public class StoragePathsReport : ReportBase
    {

        public StoragePathsReport(ArgsParser args) : base(args) {}

        /// <summary>
        /// Maximum number of parent path parts walked, drive included: 13 when the second part maps
        /// to %USER%, 10 otherwise.
        /// </summary>
        private const int UsersSubFoldersLevel = 13;
        private const int NonUsersSubFoldersLevel = 10;

        private const string RootFolderPathPrefix = ":\\";

        private const string GlobalUserFolderName = "%USER%";
        private const string ProgramFilesFolderName = "%Program Files%";

        /// <summary>
        /// Keeps next folder global name as relevant for fixed OEM volume file system structure.
        /// Example: Users => %USER%
        /// </summary>
        private static readonly Dictionary<string, string> nextFolderGlobalName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"users", GlobalUserFolderName},
            {"Documents and settings", GlobalUserFolderName},
     };

        // Current folder name mapping(i.e. if current folder's name is the key, using the value in global path instead (the whole path until the folder is considered global so far).
        private static readonly Dictionary<string, string> currentFolderGlobalName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Program Files", ProgramFilesFolderName}, 
            {"Program Files (x86)", ProgramFilesFolderName},
            
        };
        /// <summary>
        /// Totals for files whose root-level entry was newly added, used as percentage denominators
        /// in DumpEntryInToFile.
        /// </summary>
        private long actualUniqueFileSize;
        private long actualUniqueFileSizeWithSnapshots;

        private long actualUniqueFileCountWithSnapshots;


        public override string FirstColumnName
        {
            get { return "Path"; }
        }

        /// <summary>
        /// The lookup is on the whole accumulated path, so only a path of exactly Users or
        /// Documents and settings (any case) directly under the root triggers the %USER% rename.
        /// </summary>
        private string GetNextFolderGlobalName(string folderPath, string nextFolderName)
        {
            if (nextFolderGlobalName.ContainsKey(folderPath))
            {
                return nextFolderGlobalName[folderPath];
            }
            return nextFolderName;
        }

        /// <summary>
        /// Applied to a single folder name: Program Files and Program Files (x86) both become
        /// %Program Files%, and other names pass through.
        /// </summary>
        private string GetFolderGlobalName(string folderPath)
        {
            if (currentFolderGlobalName.ContainsKey(folderPath))
            {
                return currentFolderGlobalName[folderPath];
            }
            return folderPath;
        }


        private string GetNextFolderPath(string folderPath, string nextFolderName)
        {
            string nextFolderGlobal = GetNextFolderGlobalName(folderPath, nextFolderName);
            return GetFolderGlobalName(nextFolderGlobal);
        }

        /// <summary>
        /// Chooses the depth cap from the folder directly under the drive; an empty or one-part
        /// path gives an empty lookup key and so the non-user cap.
        /// </summary>
        private int GetSubFoldersLength(string[] parentPathParts)
        {
            if (GetNextFolderGlobalName(parentPathParts.Length > 1 ? parentPathParts[1] : "", "") ==
                GlobalUserFolderName)
            {
                return UsersSubFoldersLevel;
            }
            else
            {
                return NonUsersSubFoldersLevel;
            }
        }

        public override void HandleManifestNode(VolumeInformation volumeInformation,
            StorageReports.ExampleFileEntry fileEntry)
        {
            if (this.component != null)
                this.component.HandleManifestNode(volumeInformation, fileEntry);

            string[] pathParts = fileEntry.PathParts;
            // Math.Min keeps the loop inside the array when the path is shallower than the cap.
            int subFoldersLength = Math.Min(GetSubFoldersLength(pathParts), pathParts.Length);
            string currentFolderPath = pathParts[0] + RootFolderPathPrefix;
            string pathFromRoot = "";
            bool counted = !IsFirstCvdSnapshot(fileEntry.SnapshotName);
            // The drive-root row, key such as c:\, is added first. It is the only addition whose
            // result updates the unique-file totals, so each file counts once there regardless of
            // depth.
            bool isNewEntry = AddFileToDataCollectionAndStatistics(volumeInformation, currentFolderPath, pathFromRoot,
                fileEntry, counted);
            if (isNewEntry)
            {
                UpdateFileStatistics(fileEntry, counted);
            }
            for (int i = 1; i < subFoldersLength; i++)
            {
                pathFromRoot = Path.Combine(pathFromRoot, GetNextFolderPath(pathFromRoot, pathParts[i]));
                AddFileToDataCollectionAndStatistics(volumeInformation, currentFolderPath, pathFromRoot, fileEntry,
                    counted);
            }
        }

        /// <summary>
        /// Collect path information. path includes drive name + file name.
        /// </summary>
        /// <param name="fileEntry"></param>
        public override void HandleDiffFile(VolumeInformation volumeInformation, StorageReports.ExampleFileEntry fileEntry)
        {
            HandleManifestNode(volumeInformation, fileEntry);
        }

        /// <summary>
        /// fromSnapshot receives the caller's counted flag; only when it is false does the size
        /// also go into actualUniqueFileSize.
        /// </summary>
        private void UpdateFileStatistics(StorageReports.ExampleFileEntry entry, bool fromSnapshot)
        {
            actualUniqueFileCountWithSnapshots++;
            actualUniqueFileSizeWithSnapshots += entry.FileSize;
            if (!fromSnapshot)
            {
                actualUniqueFileSize += entry.FileSize;
            }
        }


        private bool AddFileToDataCollectionAndStatistics(VolumeInformation volumeInformation, string rootFolderName,
            string currentPath, StorageReports.ExampleFileEntry exampleFileEntry, bool isFileFromSnapshot)
        {
            // Keys are lowercased so folders differing only in case share a row.
            string currectFilePath = (rootFolderName + currentPath).ToLower();
            var epath = new PathInformation(currectFilePath, argsParser.SamplesNumber);
            bool added = volumeInformation.AddFileToDataCollection(exampleFileEntry, epath,
                isFileFromSnapshot, this.FirstColumnName);
            volumeInformation.AddFileDataToStatistics(exampleFileEntry, isFileFromSnapshot);
            return added;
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
            ExpressionInformationBase[] sortedLst = SortArray(volumeInformation.GetCurrentDataCollection(firstColumnName).Values.ToArray());
            this.CalculateTotalCounters(volumeInformation, sortedLst);
            string tableEntriesHeader = TableExampleFilesHeader();
            outputStream.WriteLine(GetFirstColumnName() + GetTableHeaderNames() + tableEntriesHeader);
            foreach (ExpressionInformationBase entry in sortedLst)
            {
                DumpEntryInToFile(outputStream, volumeInformation, entry);
                DumpExampleStatisticsInToFile(outputStream, entry);
                outputStream.WriteLine();
            }
            // Resetting the denominators lets the next dump's percentages start from zero; the
            // data collection itself is not cleared here.
            snapshotAlreadyCounted = true;
            actualUniqueFileSize = 0;
            actualUniqueFileSizeWithSnapshots = 0;
            actualUniqueFileCountWithSnapshots = 0;
        }

        protected override void DumpEntryInToFile(StreamWriter outputStream, VolumeInformation volumeInformation, ExpressionInformationBase info)
        {
            try
            {
                // Percent of the report-wide totals; a zero total makes the double division give
                // infinity or NaN instead of throwing.
                double sizeWithPackagesPercent = info.UniqueFileSizeWithSnapshots * 100.0 / actualUniqueFileSizeWithSnapshots;
                double sizePercent = info.UniqueFileSize * 100.0 / actualUniqueFileSize;
                double fileCountWithPackagesPercent = info.UniqueFileCountWithSnapshots * 100.0 / actualUniqueFileCountWithSnapshots;

                // Columns are path, size-with-snapshots percent and GB, size percent and GB, and
                // count-with-snapshots percent and count. The trailing comma lets the example
                // columns follow on the same line.
                outputStream.Write("{0},{1, -10:F2},{2, -10:F2},{3, -10:F2},{4, -10:F2},{5, -10:F2},{6, -10:F2},",
                    GetFirstColumnValue(info), (sizeWithPackagesPercent),
                    info.UniqueFileSizeWithSnapshots * 1.0 / ReportUtils.OneGb,
                    (sizePercent),
                    info.UniqueFileSize * 1.0 / ReportUtils.OneGb, (fileCountWithPackagesPercent),
                    info.UniqueFileCountWithSnapshots
                    );
            }
            catch (Exception ex)
            {
                // A failure is reported through argsParser.Message and the dump continues with the
                // next entry.
                argsParser.Message(true, "{0}", ex);
            }
        }
    }

}
