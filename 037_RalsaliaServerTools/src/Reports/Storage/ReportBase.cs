using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Reports.Storage
{
    /// <summary>
    /// The storage reports' decorator: each report handles a file after the report it wraps
    /// (its component), so one pass over the storage fills every report of the chain. Run walks
    /// the volumes, their CVDs and each CVD's snapshots, then each report writes its table.
    /// </summary>
    public abstract class ReportBase
    {
        /// <summary>
        /// The snapshot name given to a CVD's latest snapshot; its files are the ones counted
        /// without snapshots.
        /// </summary>
        protected const string FirstSnapshotName = "Current";

        protected readonly ArgsParser argsParser;
        protected ReportBase component;
        protected bool snapshotAlreadyCounted;

        protected ReportBase(ArgsParser args)
        {
            argsParser = args;
        }

        public abstract string FirstColumnName { get; }

        public virtual string OutputFilename
        {
            get { return GetType().Name; }
        }

        public void SetComponent(ReportBase report)
        {
            component = report;
        }

        public abstract void HandleManifestNode(VolumeInformation volumeInformation, StorageReports.ExampleFileEntry fileEntry);

        public abstract void HandleDiffFile(VolumeInformation volumeInformation, StorageReports.ExampleFileEntry fileEntry);

        public abstract string GetFirstColumnValue(ExpressionInformationBase entry);

        public abstract void DumpVolumeStatisticsInToFile(StreamWriter outputStream, VolumeInformation volumeInformation, string firstColumnName);

        protected bool IsFirstCvdSnapshot(string snapshotName)
        {
            return snapshotName == FirstSnapshotName;
        }

        /// <summary>
        /// Largest unique size (with snapshots) first.
        /// </summary>
        public virtual ExpressionInformationBase[] SortArray(ExpressionInformationBase[] sortedList)
        {
            Array.Sort(sortedList, (first, second) => second.UniqueFileSizeWithSnapshots.CompareTo(first.UniqueFileSizeWithSnapshots));
            return sortedList;
        }

        /// <summary>
        /// The volume's unique totals are the sums of this report's rows.
        /// </summary>
        public void CalculateTotalCounters(VolumeInformation volumeInformation, ExpressionInformationBase[] entries)
        {
            volumeInformation.TotalUniqueFileCount = entries.Sum(entry => entry.UniqueFileCount);
            volumeInformation.TotalUniqueFileSize = entries.Sum(entry => entry.UniqueFileSize);
            volumeInformation.TotalUniqueFileCountWithSnapshots = entries.Sum(entry => entry.UniqueFileCountWithSnapshots);
            volumeInformation.TotalUniqueFileSizeWithSnapshots = entries.Sum(entry => entry.UniqueFileSizeWithSnapshots);
        }

        protected string GetFirstColumnName()
        {
            return FirstColumnName + ",";
        }

        protected string GetTableHeaderNames()
        {
            return "Size with snapshots %,Size with snapshots (GB),Size %,Size (GB),File count with snapshots %,File count with snapshots,";
        }

        protected string TableExampleFilesHeader()
        {
            var header = "";
            for (int i = 1; i <= argsParser.SamplesNumber; i++)
            {
                header += string.Format("Example {0},Example {0} size,", i);
            }
            return header;
        }

        /// <summary>
        /// The row's columns, as GetTableHeaderNames names them, against the volume's unique totals.
        /// </summary>
        protected virtual void DumpEntryInToFile(StreamWriter outputStream, VolumeInformation volumeInformation, ExpressionInformationBase info)
        {
            outputStream.Write("{0},{1:F2},{2:F2},{3:F2},{4:F2},{5:F2},{6},",
                GetFirstColumnValue(info),
                info.UniqueFileSizeWithSnapshots * 100.0 / volumeInformation.TotalUniqueFileSizeWithSnapshots,
                info.UniqueFileSizeWithSnapshots * 1.0 / ReportUtils.OneGb,
                info.UniqueFileSize * 100.0 / volumeInformation.TotalUniqueFileSize,
                info.UniqueFileSize * 1.0 / ReportUtils.OneGb,
                info.UniqueFileCountWithSnapshots * 100.0 / volumeInformation.TotalUniqueFileCountWithSnapshots,
                info.UniqueFileCountWithSnapshots);
        }

        /// <summary>
        /// The row's sample files, largest first; only the extension is shown when file names are
        /// hidden.
        /// </summary>
        protected void DumpExampleStatisticsInToFile(StreamWriter outputStream, ExpressionInformationBase info)
        {
            foreach (var example in info.Examples.Where(example => example != null).Reverse())
            {
                outputStream.Write("{0},{1},", (argsParser.ShowFileNames ? example.FilePath : example.PathToPrivate()).Replace(",", ";"),
                    ReportUtils.NiceFileSizeFormat(example.FileSize));
            }
        }

        private IEnumerable<ReportBase> Chain()
        {
            for (ReportBase report = this; report != null; report = report.component)
            {
                yield return report;
            }
        }

        public void Run(IReadOnlyFileSystem rootFs)
        {
            var fileSystem = (IFileSystem)rootFs;
            foreach (Volume volume in VolumeMountingUtils.GetVolumes(fileSystem, argsParser.StoragePath))
            {
                if (!argsParser.ScanAllVolumes && volume.Path != argsParser.StoragePath)
                {
                    continue;
                }
                IList<long> cvdIds = VolumeMountingUtils.ListCvds(fileSystem, volume);
                if (argsParser.NumberOfCvdsToProcessPerVolume >= 0)
                {
                    var random = new Random();
                    cvdIds = cvdIds.OrderBy(id => random.Next()).Take(argsParser.NumberOfCvdsToProcessPerVolume).ToList();
                }
                var volumeInformation = new VolumeInformation(volume, cvdIds);
                foreach (ReportBase report in Chain())
                {
                    volumeInformation.SetCurrentDataCollection(report.FirstColumnName);
                }
                argsParser.Message(false, "Volume {0}: {1} CVDs", volume.Id, cvdIds.Count);
                Parallel.ForEach(cvdIds, new ParallelOptions { MaxDegreeOfParallelism = argsParser.ThreadsCount },
                    cvdId => ProcessCvd(volume, volumeInformation, cvdId));
                WriteReports(volumeInformation);
                volumeInformation.CleanDataCollection();
            }
        }

        /// <summary>
        /// Every snapshot of the CVD, the latest first.
        /// </summary>
        private void ProcessCvd(Volume volume, VolumeInformation volumeInformation, long cvdId)
        {
            try
            {
                var pvdId = new PvdId(cvdId);
                var dedupFileSystem = VolumeMountingUtils.MountSpecificVolumeOfCvd(volume.Path, pvdId);
                var cvdFileSystem = CvdAccessor.CreateMachineFileSystem(new NonClusteredServerCommonEnvironment(), pvdId, dedupFileSystem, null);
                var archives = cvdFileSystem.GetArchivedVersions().OrderByDescending(archive => archive.ArchiveTime).ToList();
                lock (volumeInformation)
                {
                    volumeInformation.NumberOfCvds++;
                    volumeInformation.TotalSnapshots += archives.Count;
                }
                for (int i = 0; i < archives.Count; i++)
                {
                    string snapshotName = i == 0 ? FirstSnapshotName : archives[i].ToString();
                    foreach (ManifestNode node in ManifestUtils.GetBinaryStreamingManifest(cvdFileSystem.GetArchiveOpener(archives[i]), "manifest"))
                    {
                        var file = node as FileEntry;
                        if (file == null)
                        {
                            continue;
                        }
                        var entry = new StorageReports.ExampleFileEntry(cvdId, snapshotName, file);
                        if (ReportUtils.IsDiffFile(file))
                        {
                            HandleDiffFile(volumeInformation, entry);
                        }
                        else
                        {
                            HandleManifestNode(volumeInformation, entry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                argsParser.Message(true, "CVD {0} failed: {1}", cvdId, ex);
            }
        }

        /// <summary>
        /// One CSV per report: all volumes one after another, or one file per volume with
        /// -SeparateVolumes.
        /// </summary>
        private void WriteReports(VolumeInformation volumeInformation)
        {
            foreach (ReportBase report in Chain())
            {
                string file = Path.Combine(argsParser.OutputDir, argsParser.CombineAllVolumes
                    ? report.OutputFilename + ".csv"
                    : ReportUtils.VolumePath(volumeInformation.Volume) + "-" + report.OutputFilename + ".csv");
                using (var output = new StreamWriter(file, argsParser.CombineAllVolumes))
                {
                    output.WriteLine("Volume {0}, {1}", volumeInformation.Volume.Id, volumeInformation.Volume.Path);
                    report.DumpVolumeStatisticsInToFile(output, volumeInformation, report.FirstColumnName);
                    output.WriteLine();
                }
            }
        }
    }
}
