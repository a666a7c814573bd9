/*
 * Prepares a future system's disk boot setup for a bare-metal commit. Go first deletes the
 * MountedDevices key found beside the loaded merged SYSTEM hive, then reverts scheduled pivot
 * changes to the boot directories using the commit's pivot drafter and path translator. For GPT
 * disks it stops there. For any other partition style it picks a boot-record routine by the future
 * OS family and throws for families it does not match. All state comes from the constructor, and
 * later steps only read it.
 */
using System;
using Ralsalia.Desktop.Service;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Desktop.Shims
{
    public class DiskLayoutFixerBareMetal
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DiskLayoutFixerBareMetal));

        private CommitParameters commitParams;
        private readonly PartitionStyle partitionStyle;
        private readonly OSVersion futureOsFamily;
        /// <summary>
        /// Holds the parent of LoadedMergedSystemHive as computed by PathUtils.DirName, and
        /// DeleteFutureMountedDevices appends \MountedDevices to it.
        /// </summary>
        private readonly String loadedFutureSystemKeyPath;

        public DiskLayoutFixerBareMetal(CommitParameters commitParameters, PartitionStyle partitionStyle, OSVersion futureOsFamily)
        {
            this.commitParams = commitParameters;
            this.partitionStyle = partitionStyle;
            this.futureOsFamily = futureOsFamily;
            loadedFutureSystemKeyPath = PathUtils.DirName(commitParameters.LoadedMergedSystemHive);
        }

        /// <summary>
        /// The order matters. The registry deletion and the boot-directory undo run for every
        /// partition style, while boot records are forced only when the style is not GPT, so a GPT
        /// disk returns before ForceBootRecords.
        /// </summary>
        public void Go()
        {
            logger.Debug("GoWinPe");
            DeleteFutureMountedDevices();
            UndoScheduledPivotChangesToBootDir();
            if (IsGpt())
            {
                return;
            }
            ForceBootRecords();
        }

        /// <summary>
        /// Checks the future OS family in the order XP, Windows 7, Windows 8/8.1, Windows 10, and
        /// the first match wins. XP receives the whole commit parameters, while the other families
        /// pass only the pivot drafter and report to DiskLayoutUtils. Any unmatched family throws.
        /// </summary>
        private void ForceBootRecords()
        {
            if (OsVersionUtils.IsXpAny(futureOsFamily))
            {
                T.Self.FixBootConfigurationForXp(commitParams);
            }
            else if (OsVersionUtils.IsWin7AnyBitness(futureOsFamily))
            {
                ForceWin7BootRecordsIfNeeded();
            }
            else if (OsVersionUtils.IsWin8OrWin81AnyBitness(futureOsFamily))
            {
                ForceWin8BootRecordsOnSystemPartitionIfNeeded();
            }
            else if (OsVersionUtils.IsWin10AnyBitness(futureOsFamily))
            {
                ForceWin10BootRecordsOnSystemPartitionIfNeeded();
            }
            else
            {
                throw new Exception("Unable to fix boot records for unsupported OS in MBR scenario");
            }
        }

        private void ForceWin7BootRecordsIfNeeded()
        {
            DiskLayoutUtils.ForceWin7BootRecordsIfNeeded(commitParams.PivotDrafter, commitParams.Report);
        }

        private void ForceWin8BootRecordsOnSystemPartitionIfNeeded()
        {
            DiskLayoutUtils.ForceWin8BootRecordsOnSystemPartitionIfNeeded(commitParams.PivotDrafter, commitParams.Report);
        }

        private void ForceWin10BootRecordsOnSystemPartitionIfNeeded()
        {
            DiskLayoutUtils.ForceWin10BootRecordsOnSystemPartitionIfNeeded(commitParams.PivotDrafter, commitParams.Report);
        }

        private void UndoScheduledPivotChangesToBootDir()
        {
            DiskLayoutUtils.UndoScheduledPivotChangesToBootDirs(commitParams.PivotDrafter, commitParams.FuturePathTranslator);
        }

        /// <summary>
        /// Joins the hive's parent path with \MountedDevices, so a parent X yields
        /// X\MountedDevices, and hands that path to NukeRegistryKey.
        /// </summary>
        private void DeleteFutureMountedDevices()
        {
            var mountedDevicesPath = PathUtils.FullPath(loadedFutureSystemKeyPath, @"\MountedDevices");
            T.Self.NukeRegistryKey(mountedDevicesPath);
        }

        /// <summary>
        /// Returns true only for PARTITION_STYLE_GPT, so MBR and any other style count as non-GPT
        /// and go on to ForceBootRecords.
        /// </summary>
        private bool IsGpt()
        {
            return partitionStyle == PartitionStyle.PARTITION_STYLE_GPT;
        }
    }
}
