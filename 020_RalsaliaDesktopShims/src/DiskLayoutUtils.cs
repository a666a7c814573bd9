/*
 * Static helpers shared by the disk layout fixers. They undo scheduled pivot moves for
 * boot-related folders and files, force boot records unless disk encryption is reported active,
 * schedule placement of bootstat.dat, and flag a BCD rebuild in volatile configuration.
 */
namespace Ralsalia.Desktop.Shims
{
	using System.Collections.Generic;
	using System.Globalization;
	using Ralsalia.Common;
	using Ralsalia.Common.Logger;
	using Ralsalia.Desktop.Common;
	using static Ralsalia.Desktop.Common.EventCodes;
	using Ralsalia.Desktop.Service;

	public class DiskLayoutUtils
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(DiskLayoutUtils));

		public DiskLayoutUtils()
		{
		}

		public static void UndoScheduledPivotChangesToBootDirs(IPivotDrafter pivotDrafter, IPathTranslator futurePathTranslator)
		{
			string[] dirsToUndo = new[] { "EFI", @"Boot" };
			string[] filesToundo = new string[0];
			UndoPivotChangesInWindowsPartition(pivotDrafter, futurePathTranslator, dirsToUndo, filesToundo);
		}

		public static void UndoPivotChangesInWindowsPartition(
			IPivotDrafter pivotDrafter,
			IPathTranslator futurePathTranslator,
			IEnumerable<string> dirsToUndo,
			IEnumerable<string> filesToUndo)
		{
			// Each relative path is resolved against the system volume and undone twice, once at
			// the live path and once at its future translation. For EFI on C:, that means C:\EFI
			// and the translation of C:\EFI. Empty sequences do nothing.
			foreach (var relativeDirPath in dirsToUndo)
			{
				string dirToUndo = PathUtils.FullPath(SystemVolume(), relativeDirPath);
				pivotDrafter.UndoDirectoryAfterBoot(dirToUndo);
				pivotDrafter.UndoDirectoryAfterBoot(futurePathTranslator.TranslatePath(dirToUndo));
			}

			foreach (var relativeFilePath in filesToUndo)
			{
				string fileToUndo = PathUtils.FullPath(SystemVolume(), relativeFilePath);
				pivotDrafter.UndoMoveFileAfterBoot(fileToUndo);
				pivotDrafter.UndoMoveFileAfterBoot(futurePathTranslator.TranslatePath(fileToUndo));
			}
		}

		private static string SystemVolume()
		{
			return SystemFolders.GetSystemVolume();
		}

		public static void ForceWin10BootRecordsOnSystemPartitionIfNeeded(
			IPivotDrafter pivotDrafter,
			IPreCommitReport report)
		{
			// When disk encryption is reported active, boot records are left untouched. The Win8
			// and Win7 variants below follow the same rule.
			if (T.Self.IsMcafeeDiskEncryptionActivated())
			{
				return;
			}

			ForceWin10BootRecordsOnSystemPartition(pivotDrafter, report);
		}

		private static void ForceWin10BootRecordsOnSystemPartition(
			IPivotDrafter pivotDrafter,
			IPreCommitReport report)
		{
			T.Self.CreateBootRecordFix(pivotDrafter, report).ForceWin10BootRecordsOnSystemPartition();
		}

		public static void ForceWin8BootRecordsOnSystemPartitionIfNeeded(
			IPivotDrafter pivotDrafter,
			IPreCommitReport report)
		{
			if (T.Self.IsMcafeeDiskEncryptionActivated())
			{
				return;
			}

			ForceWin8BootRecordsOnSystemPartition(pivotDrafter, report);
		}

		private static void ForceWin8BootRecordsOnSystemPartition(
			IPivotDrafter pivotDrafter,
			IPreCommitReport report)
		{
			T.Self.CreateBootRecordFix(pivotDrafter, report).ForceWin8BootRecordsOnSystemPartition();
		}

		public static void ForceWin7BootRecordsIfNeeded(IPivotDrafter pivotDrafter, IPreCommitReport report)
		{
			if (T.Self.IsMcafeeDiskEncryptionActivated())
			{
				return;
			}

			ForceWin7BootRecords(pivotDrafter, report);
		}

		private static void ForceWin7BootRecords(IPivotDrafter pivotDrafter, IPreCommitReport report)
		{
			T.Self.CreateBootRecordFix(pivotDrafter, report).ForceWin7BootRecords();
		}

		public static void ScheduleMoveBootStatFile(IPivotDrafter pivotDrafter)
		{
			// The steps run in order. First, bootstat.dat is copied from beside the executable
			// into the staging area. Next, the existing file in the Windows directory is scheduled
			// for eviction. Finally, the staged copy is scheduled to move into its place.
			T.Self.GetWin32FileSystem().CopyFile(BootStatInExecutableDir(), BootStatStagingAreaPath(), false);
			EvictToOffstageArea(pivotDrafter, FinalBootStatPath());
			pivotDrafter.MoveFileAfterBoot(BootStatStagingAreaPath(), FinalBootStatPath());
		}

		private static void EvictToOffstageArea(IPivotDrafter pivotDrafter, string path)
		{
			pivotDrafter.MoveIrreplaceableFileAfterBoot(path, GetEvictionPath(path));
		}

		private static string BootStatInExecutableDir()
		{
			var executableDir = PathUtils.DirName(T.Self.MyExecutablePath());
			return PathUtils.FullPath(executableDir, "bootstat.dat");
		}

		private static string BootStatStagingAreaPath()
		{
			var stagingAreaPoolPath = T.Self.GetPathLore().GetPath(SpecialPath.StagingAreaPath);
			return PathUtils.FullPath(stagingAreaPoolPath, "bootstat.dat");
		}

		private static string FinalBootStatPath()
		{
			return PathUtils.FullPath(
				SystemFolders.GetWindowsDirectory(),
				"bootstat.dat");
		}

		private static string GetEvictionPath(string path)
		{
			// The file name is the decimal string of the path's hash code, so it can begin with a
			// minus sign.
			string filename = path.GetHashCode().ToString(CultureInfo.InvariantCulture);
			string evictionPoolDirPath = T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir);

			return PathUtils.FullPath(evictionPoolDirPath, filename);
		}

		public static void ScheduleRebuildBcdIfNeeded(string futureSoftwareHiveKey, PartitionStyle partitionStyle)
		{
			// Nothing is scheduled unless the bcdRebuildSupport flag is set in configuration.
			if (!T.Self.GetConfiguration().GetConfigBool("bcdRebuildSupport"))
			{
				return;
			}

			if (ShouldNotRebuildBcd(partitionStyle))
			{
				return;
			}

			logger.Trace("Scheduling rebuild of local BCD");
			SetNeedBcdRebuildToValue(true, futureSoftwareHiveKey);
		}

		private static bool ShouldNotRebuildBcd(PartitionStyle partitionStyle)
		{
			// The rebuild is skipped only for GPT with disk encryption active; MBR with encryption
			// still rebuilds.
			return T.Self.IsMcafeeDiskEncryptionActivated() && IsGpt(partitionStyle);
		}

		private static void SetNeedBcdRebuildToValue(bool needsRebuild, string softwareKeyPath)
		{
			T.Self.SetVolatileConfigurationBoolValue("NeedBcdRebuild", needsRebuild, softwareKeyPath);
		}

		private static bool IsGpt(PartitionStyle partitionStyle)
		{
			return partitionStyle == PartitionStyle.PARTITION_STYLE_GPT;
		}

		/// <summary>
		/// Cancels scheduled moves for the EFI, Boot and recovery folders and for the bootmgr file,
		/// each at its live and its translated future path.
		/// </summary>
		public static void UndoScheduledPivotChangesToBootAndRecoveryComponents(
			IPivotDrafter pivotDrafter,
			IPathTranslator futurePathTranslator)
		{
			UndoScheduledPivotChangesToBootDirs(pivotDrafter, futurePathTranslator);

			string[] dirsToUndo = new[] { "recovery" };
			string[] filesToUndo = new[] { "bootmgr" };
			UndoPivotChangesInWindowsPartition(pivotDrafter, futurePathTranslator, dirsToUndo, filesToUndo);
		}
	}
}
