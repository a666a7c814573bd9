/*
 * Entry point of the storage report tool plus the shared data types it fills. Main builds a native
 * file system and parses the arguments into the static Args that every report reads. It then runs
 * a three-layer chain: the paths report wraps the extensions report, which wraps the summary
 * report. Because each layer calls its component before its own work, a file reaches the summary
 * layer first and the paths layer last. VolumeInformation holds, per volume, one keyed collection
 * per report plus running file totals that the layers add to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Tools.Reports.Storage
{
    /// <summary>
    /// Printing statistics for each volume/CVD. Also, for each of this CVDs save snapshot statistics
    /// <Path--Number of files
    /// --Files size
    /// Extension--Number of files
    /// --Files size>
    /// </summary>
    [PublicTool("Analysis", "Comprehensive storage usage and dedup statistics")]
    public class StorageReports
    {

        /// <summary>
        /// Static and assigned in Main before the reports are built, since each report's
        /// constructor receives it.
        /// </summary>
        public static ArgsParser Args { get; set; }

        static public void Main(string[] args)
        {
            IReadOnlyFileSystem rootFs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            Args = new ArgsParser(args);
            ReportBase reportsDecorator = CreateStorageReportDecoratorInstances();
            reportsDecorator.Run(rootFs);
        }

        private static ReportBase CreateStorageReportDecoratorInstances()
        {
            // Create concrete instance.
            ReportBase summaryReport = new SummaryReport(Args);
            ReportBase extenstionReport = new StorageExtensionsReport(Args);
            extenstionReport.SetComponent(summaryReport);
            ReportBase pathsReport = new StoragePathsReport(Args);
            pathsReport.SetComponent(extenstionReport);

            // Only the outermost layer is returned; Run on it reaches the other two through
            // SetComponent.
            return pathsReport;
        }

        /// <summary>
        /// Copy of a manifest FileEntry's fields, tagged with the CVD id and snapshot name it came
        /// from. PathParts are the parent folder's parts, so the file name is not among them.
        /// </summary>
        public class ExampleFileEntry
        {
            public long CvdId { get; set; }
            public string SnapshotName { get; set; }
            public long FileSize { get; set; }
            public string FilePath { get; set; }
            public Signature Signature { get; set; }
            public string FileName { get; set; }
            public string[] PathParts { get; set; }

            public ExampleFileEntry()
            {
                CvdId = 0;
                SnapshotName = String.Empty;
                FileSize = 0;
                FilePath = String.Empty;
                PathParts = null;
            }

            public ExampleFileEntry(long cvdId, string snapshotName, FileEntry entry)
            {
                CvdId = cvdId;
                SnapshotName = snapshotName;
                FileName = entry.Name;
                FileSize = entry.Size;
                FilePath = entry.Path;
                Signature = entry.DataSignature;
                PathParts = entry.Parent.PathParts;

            }

            /// <summary>
            /// Masked form that keeps only the extension, built from three asterisks, the platform
            /// separator, an asterisk and ReportUtils.GetExtension of the path.
            /// </summary>
            public string PathToPrivate()
            {
                return "***" + Path.DirectorySeparatorChar + "*" + ReportUtils.GetExtension(FilePath);
            }
        }

    }

    public class VolumeInformation
    {

        public Volume Volume { get; set; }
        public IList<long> CvdIDs { get; set; }
        /// <summary>
        /// Keyed by each report's FirstColumnName (Path, Extension, File Size), each value mapping
        /// a row key to its aggregation object.
        /// </summary>
        public Dictionary<string, SyncDictionary<string, ExpressionInformationBase>> DataCollections { get; set; }
        public int NumberOfCvds { get; set; }
        public int TotalSnapshots { get; set; }
        public long TotalFileCount { get; set; }
        public long TotalUniqueFileCount { get; set; }
        public long TotalFileSize { get; set; }
        public long TotalUniqueFileSize { get; set; }
        public long TotalFileCountWithSnapshots { get; set; }
        public long TotalUniqueFileCountWithSnapshots { get; set; }
        public long TotalFileSizeWithSnapshots { get; set; }
        public long TotalUniqueFileSizeWithSnapshots { get; set; }

        public VolumeInformation(Volume volume, IList<long> cvdIds)
        {
            Volume = volume;
            CvdIDs = cvdIds;
            DataCollections = new Dictionary<string, SyncDictionary<string, ExpressionInformationBase>>();
            TotalFileCount = 0;
            TotalFileSize = 0;
            TotalUniqueFileSize = 0;
            TotalUniqueFileCount = 0;
            NumberOfCvds = 0;
            TotalSnapshots = 0;
        }

        /// <summary>
        /// Leaves Volume and CvdIDs null, so IsCvdExistInVolume needs CvdIDs set first.
        /// </summary>
        public VolumeInformation()
        {
            DataCollections = new Dictionary<string, SyncDictionary<string, ExpressionInformationBase>>();
            TotalFileCount = 0;
            TotalFileSize = 0;
            TotalUniqueFileSize = 0;
            TotalUniqueFileCount = 0;
            NumberOfCvds = 0;
            TotalSnapshots = 0;
        }

        /// <summary>
        /// Clears every inner collection and then removes them all, so SetCurrentDataCollection
        /// must run again before the next add.
        /// </summary>
        public void CleanDataCollection()
        {
            foreach (var dataCollection in DataCollections)
            {
                dataCollection.Value.Clear();
            }
            DataCollections.Clear();
        }

        public bool IsKeyWordExist(string keyWord, string firstColumnName)
        {
            return GetCurrentDataCollection(firstColumnName).ContainsKey(keyWord);
        }

        /// <summary>
        /// The existence check and Add run under one lock so concurrent callers cannot both insert
        /// the same key. The first expression object for a key is kept and later ones are dropped.
        /// The file is then added to the stored object outside the lock, and that
        /// AddFileToSignaturesList result is returned.
        /// </summary>
        public bool AddFileToDataCollection(StorageReports.ExampleFileEntry file, ExpressionInformationBase expression, bool isFileFromSnapshot, string dataCollectionName)
        {
            string currectPathKewWord = expression.GetPrivateinfo();
            lock (this)
            {
                if (!IsKeyWordExist(currectPathKewWord, dataCollectionName))
                {
                    GetCurrentDataCollection(dataCollectionName).Add(currectPathKewWord, expression);
                }
            }
            return GetCurrentDataCollection(dataCollectionName)[currectPathKewWord].AddFileToSignaturesList(file, Volume, isFileFromSnapshot);
        }

        public bool IsCvdExistInVolume(long id)
        {
            return CvdIDs.Contains(id);
        }

        /// <summary>
        /// With-snapshot totals always grow, and the without-snapshot pair grows only when the flag
        /// is false. Example: a 100-byte file with true adds 1 and 100 to the WithSnapshots
        /// counters only.
        /// </summary>
        internal void AddFileDataToStatistics(StorageReports.ExampleFileEntry file, bool isFileFromSnapshot)
        {
            if (!isFileFromSnapshot)
            {
                ++TotalFileCount;
                TotalFileSize += file.FileSize;
            }
            ++TotalFileCountWithSnapshots;
            TotalFileSizeWithSnapshots += file.FileSize;
        }

        public void ClearTotalCounters()
        {
            TotalFileCount = 0;
            TotalFileCountWithSnapshots = 0;
            TotalFileSize = 0;
            TotalFileSizeWithSnapshots = 0;
            TotalUniqueFileCount = 0;
            TotalUniqueFileCountWithSnapshots = 0;
            TotalUniqueFileSize = 0;
            TotalUniqueFileSizeWithSnapshots = 0;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException if SetCurrentDataCollection was never
        /// called for this key.
        /// </summary>
        public SyncDictionary<string, ExpressionInformationBase> GetCurrentDataCollection(string dataCollectionKey)
        {
            return DataCollections[dataCollectionKey];
        }

        /// <summary>
        /// Replaces any existing collection for the key with a new empty one.
        /// </summary>
        public void SetCurrentDataCollection(string dataCollectionKey)
        {
            DataCollections[dataCollectionKey] = new SyncDictionary<string, ExpressionInformationBase>();
        }
    }

}
