/*
 * Repairs boot records for a commit in one of three ways. When a disk signature can be gathered
 * for the System hive prefix, it fixes the BCD store and, only for a Windows 7 future, forces
 * Windows 7 boot records. Otherwise, a GPT disk gets its scheduled pivot changes to the boot
 * directories, the recovery directory and the bootmgr file undone. Any other partition style
 * throws.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    public class DiskLayoutFixerForWin7
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DiskLayoutFixerForWin7));
        private CommitParameters commitParameters;
        private PartitionStyle partitionStyle;
        private OSVersion futureOsFamily;

        public DiskLayoutFixerForWin7(CommitParameters commitParameters, PartitionStyle partitionStyle, OSVersion futureOsFamily)
        {
            this.commitParameters = commitParameters;
            this.partitionStyle = partitionStyle;
            this.futureOsFamily = futureOsFamily;
        }

        public void Go()
        {
            logger.Debug("Go");

            // The signature check comes before the GPT check, so a GPT disk with a gatherable
            // signature takes the BCD path.
            if (HasFixableDiskSignature("System"))
            {
                FixBcdStoreAndFutureBootRecordsIfNeeded();
            }
            else if (IsGpt())
            {
                UndoScheduledPivotChangesToBootAndRecoveryComponents();
            }
            else
            {
                // The message carries the partition style, which shows why neither path applied to
                // a non-GPT disk without a gatherable signature.
                throw new System.Exception(string.Format("Unable to fix boot records, PartitionStyle: {0}", partitionStyle));
            }
        }

        private bool HasFixableDiskSignature(string hivePrefix)
        {
            uint diskSignature;
            ulong partitionStartingOffset;
            // Only the success flag matters here; the signature and partition offset are
            // discarded.
            return T.Self.GatherSystemDiskSignature(hivePrefix, out diskSignature, out partitionStartingOffset);
        }

        private void FixBcdStoreAndFutureBootRecordsIfNeeded()
        {
            T.Self.FixBcdStore(commitParameters.LoadedMergedSystemHive, commitParameters.FuturePathTranslator, commitParameters.Report);

            // The BCD store is fixed for any future OS, but forcing boot records is limited to
            // Windows 7 in either bitness.
            if(!OsVersionUtils.IsWin7AnyBitness(futureOsFamily))
            {
                logger.TraceFormat("Should not force boot records, on operating system {0}", futureOsFamily);
                return;
            }

            ForceWin7BootRecordsIfNeeded();
        }

        private bool IsGpt()
        {
            return partitionStyle == PartitionStyle.PARTITION_STYLE_GPT;
        }

        private void UndoScheduledPivotChangesToBootAndRecoveryComponents()
        {
            UndoScheduledPivotChangesToBootDirs();
            // Besides the boot directories, these directory and file names are undone within the
            // Windows partition.
            string[] dirsToUndo = new string[] { "recovery" };
            string[] filesToUndo = new string[] { "bootmgr" };
            UndoPivotChangesInWindowsPartition(dirsToUndo, filesToUndo);
        }

        private void ForceWin7BootRecordsIfNeeded()
        {
            DiskLayoutUtils.ForceWin7BootRecordsIfNeeded(commitParameters.PivotDrafter, commitParameters.Report);
        }

        private void UndoScheduledPivotChangesToBootDirs()
        {
            DiskLayoutUtils.UndoScheduledPivotChangesToBootDirs(commitParameters.PivotDrafter, commitParameters.FuturePathTranslator);
        }

        private void UndoPivotChangesInWindowsPartition(string[] dirsToUndo, string[] filesToUndo)
        {
            DiskLayoutUtils.UndoPivotChangesInWindowsPartition(commitParameters.PivotDrafter, commitParameters.FuturePathTranslator, dirsToUndo, filesToUndo);
        }
    }
}
