/*
 * Sets up the live system partition so that, after the next boot, the boot files staged for the
 * future system take over while the live BCD store is kept. SetupSystemPartition runs a fixed
 * sequence: it clears the staging boot folder on the partition, picks MBR or GPT path names, and
 * copies the staged boot files, fonts and a clone of the live BCD into that folder. It then
 * schedules pivot moves that swap the folder in. MBR systems also get bootmgr replaced and boot
 * records forced, while GPT systems get bootx64.efi replaced. Every file move is only scheduled,
 * through the commit parameters' pivot drafter.
 */
namespace Ralsalia.Desktop.Shims
{
	using System;
	using System.Globalization;

	using Ralsalia.Common;
	using Ralsalia.Common.Logger;
	using Ralsalia.Common.SerializedObjects;
	using Ralsalia.Desktop.Common;
	using Ralsalia.Desktop.Service;

	public class DiskLayoutFixerForWin8OrLater
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(DiskLayoutFixerForWin8OrLater));

		private CommitParameters commitParameters;

		private PartitionStyle partitionStyle;

		private OSVersion futureOs;

		/// <summary>
		/// bcdHivePath, bootDirectory and liveMachineBootPath stay null until
		/// InitBootPathParameters runs. They remain null if the partition style is neither MBR nor
		/// GPT.
		/// </summary>
		private string bcdHivePath;

		private string bootDirectory;

		private string liveMachineBootPath;

		private string systemPartitionPath;

		private string stagingBootFolder;

		public DiskLayoutFixerForWin8OrLater(CommitParameters commitParameters, PartitionStyle partitionStyle)
		{
			this.commitParameters = commitParameters;
			this.partitionStyle = partitionStyle;
			this.futureOs = T.Self.GetOsFamilyVersion(commitParameters.LoadedMergedSoftwareHive);
			// On XP (major version 5), systemPartitionPath is never set and stays null.
			if (!IsXp())
			{
				this.systemPartitionPath = T.Self.SeekSystemPartitionPath();
			}

			// Builds the path staging area\BI\first letter of the system volume,
			// lowercased\Windows directory without its volume\Boot. For a system volume of C:, the
			// third segment is c.
			this.stagingBootFolder = PathUtils.FullPath(
				T.Self.GetPathLore().GetPath(SpecialPath.StagingAreaPath),
				"BI",
				T.Self.GetSystemVolume().ToLowerInvariant()[0].ToString(CultureInfo.InvariantCulture),
				PathUtils.PathWithoutVolume(T.Self.GetFutureSystem().WindowsDirectory),
				"Boot");
		}

		public void SetupSystemPartition()
		{
			// Cleanup comes first so the recursive copies start from a deleted folder.
			// InitBootPathParameters must run before any step that reads the path fields.
			CleanupLeftoversFromPreviousAttemptsToFixFutureWin8Boot();
			InitBootPathParameters();
			CopyFutureBootFilesToSystemPartitionAndKeepLiveBcdHive();
			if (IsMbr())
			{
				FixSystemPartitionMbrCase();
			}
			else
			{
				// Any style other than MBR takes this GPT branch, including one that
				// InitBootPathParameters does not recognise.
				FixSystemPartitionGptCase();
			}
		}

		private void FixSystemPartitionGptCase()
		{
			CloneBootX64Efi();
			ScheduleMoveBootX64Efi();
			T.Self.FixMcafeeGptSystemPartitionIfNeeded(this.commitParameters.PivotDrafter);
		}

		private void CloneBootX64Efi()
		{
			// The staged bootmgfw.efi is cloned under the name bootx64.efi, which
			// ScheduleMoveBootX64Efi later moves into EFI\Boot on the live partition.
			string sourceOfPriorityFile = PathUtils.FullPath(this.stagingBootFolder, this.bootDirectory, "bootmgfw.efi");
			string targetPathForPriorityFile = GetPathInMirageBootDir("bootx64.efi");
			UnsafeCloneFileWithMeta(sourceOfPriorityFile, targetPathForPriorityFile);
		}

		private void ScheduleMoveBootX64Efi()
		{
			IPivotDrafter pivotDrafter = this.commitParameters.PivotDrafter;
			string pathInMirageBootDir = GetPathInMirageBootDir("bootx64.efi");
			string liveBootx64Path = PathUtils.FullPath(this.systemPartitionPath, "EFI", "Boot", "bootx64.efi");
			// Both paths have the \\?\GLOBALROOT prefix removed before they reach the drafter's
			// NotPrepended move.
			pivotDrafter.MovePriorityFileAfterBootNotPrepended(
				PathPrepender.UnprependFilePath(pathInMirageBootDir, @"\\?\GLOBALROOT"),
				PathPrepender.UnprependFilePath(liveBootx64Path, @"\\?\GLOBALROOT"));
		}

		private void CleanupLeftoversFromPreviousAttemptsToFixFutureWin8Boot()
		{
			T.Self.RecursiveDirectoryDelete(GetMirageBootDir());
		}

		private void InitBootPathParameters()
		{
			if (IsGpt())
			{
				InitGptBootPathParameters();
			}
			else if (IsMbr())
			{
				InitMbrBootPathParameters();
			}
		}

		private void InitMbrBootPathParameters()
		{
			this.bcdHivePath = @"Boot\BCD";
			this.bootDirectory = "PCAT";
			this.liveMachineBootPath = "Boot";
		}

		private void InitGptBootPathParameters()
		{
			this.bcdHivePath = @"EFI\Microsoft\Boot\BCD";
			this.bootDirectory = "EFI";
			this.liveMachineBootPath = @"EFI\Microsoft\Boot";
		}

		private bool IsGpt()
		{
			return this.partitionStyle == PartitionStyle.PARTITION_STYLE_GPT;
		}

		private bool IsMbr()
		{
			return this.partitionStyle == PartitionStyle.PARTITION_STYLE_MBR;
		}

		private static bool IsXp()
		{
			return T.Self.GetOsVersion().Version.Major == 5;
		}

		private void CopyFutureBootFilesToSystemPartitionAndKeepLiveBcdHive()
		{
			// Cancels any pivot moves already scheduled for EFI, Boot, recovery and bootmgr, at
			// both the live and the translated future paths, before new moves are scheduled here.
			UndoScheduledPivotChangesToBootAndRecoveryComponents();
			ReplaceBootFilesInSystemPartition();
		}

		private void UndoScheduledPivotChangesToBootAndRecoveryComponents()
		{
			DiskLayoutUtils.UndoScheduledPivotChangesToBootAndRecoveryComponents(this.commitParameters.PivotDrafter, this.commitParameters.FuturePathTranslator);
		}

		private void ReplaceBootFilesInSystemPartition()
		{
			CopyFutureBootFilesToLiveSystemPartition();
			CopyFutureBootFontsFilesToLiveSystemPartition();
			CloneLiveBcdFile();
			// The directory swap is scheduled last, after the staging folder holds the boot files,
			// the fonts and the BCD clone.
			ReplaceBootFilesAfterBoot();
		}

		private void FixSystemPartitionMbrCase()
		{
			MoveBootMgrForMbrSystem();
			ForceBootRecordsOnSystemPartitionIfNeeded();
		}

		private void ForceBootRecordsOnSystemPartitionIfNeeded()
		{
			// Future systems that are Windows 8 or 8.1, of any bitness, get Win8 boot records;
			// every other future system gets Win10 records.
			if (OsVersionUtils.IsWin8OrWin81AnyBitness(this.futureOs))
			{
				DiskLayoutUtils.ForceWin8BootRecordsOnSystemPartitionIfNeeded(
					this.commitParameters.PivotDrafter,
					this.commitParameters.Report);
			}
			else
			{
				DiskLayoutUtils.ForceWin10BootRecordsOnSystemPartitionIfNeeded(
					this.commitParameters.PivotDrafter,
					this.commitParameters.Report);
			}
		}

		private void MoveBootMgrForMbrSystem()
		{
			// Runs for two locations. On the live system partition, the temporary copy sits beside
			// the live bootmgr; for the system volume, it goes to the staging area.
			string liveSystemPartitionContainingFolder = PathUtils.FullPathWithGlobalRootPrefix(this.systemPartitionPath);
			MoveBootMgrOnPartition(liveSystemPartitionContainingFolder, liveSystemPartitionContainingFolder);
			MoveBootMgrOnPartition(
				T.Self.GetSystemVolume(),
				T.Self.GetPathLore().GetPath(SpecialPath.StagingAreaPath));
		}

		private void MoveBootMgrOnPartition(string liveBootMgrContainingFolder, string tempMirageBootMgrContainingFolder)
		{
			IPivotDrafter pivotDrafter = this.commitParameters.PivotDrafter;
			string futureBootmgrPath = PathUtils.FullPath(this.stagingBootFolder, this.bootDirectory, "bootmgr");
			string liveBootmgrPath = PathUtils.FullPath(liveBootMgrContainingFolder, "bootmgr");
			string pathToCloneLiveBootmgrTo = PathUtils.FullPath(tempMirageBootMgrContainingFolder, "bootmgr") + ".Mirage";
			// A failed clone is only logged, and the move below is still scheduled.
			SafeCloneFileWithMeta(futureBootmgrPath, pathToCloneLiveBootmgrTo);
			string[] dirsToUndo = new string[0];
			// Windows.Old\bootmgr is resolved against the system volume, and its scheduled move is
			// undone at both the live and the future path.
			string[] filesToUndo = new[] { PathUtils.FullPath("Windows.Old", "bootmgr") };
			UndoPivotChangesOnWindowsPartition(dirsToUndo, filesToUndo);
			pivotDrafter.MovePriorityFileAfterBootNotPrepended(
				PathPrepender.UnprependFilePath(pathToCloneLiveBootmgrTo, @"\\?\GLOBALROOT"),
				PathPrepender.UnprependFilePath(liveBootmgrPath, @"\\?\GLOBALROOT"));
		}

		private void UndoPivotChangesOnWindowsPartition(string[] dirsToUndo, string[] filesToUndo)
		{
			DiskLayoutUtils.UndoPivotChangesInWindowsPartition(
				this.commitParameters.PivotDrafter,
				this.commitParameters.FuturePathTranslator,
				dirsToUndo,
				filesToUndo);
		}

		/// <summary>
		/// Catches and logs every exception from the clone, whereas UnsafeCloneFileWithMeta lets
		/// failures reach the caller.
		/// </summary>
		private void SafeCloneFileWithMeta(string sourceFilePath, string targetFilePath)
		{
			try
			{
				UnsafeCloneFileWithMeta(sourceFilePath, targetFilePath);
			}
			catch (Exception e)
			{
				logger.WarnFormat("Failed to clone file with meta, source: {0}, target: {1}, error: {2}", sourceFilePath, targetFilePath, e.Message);
			}
		}

		private static void UnsafeCloneFileWithMeta(string sourceFilePath, string targetFilePath)
		{
			T.Self.GetWin32FileSystem().CloneFileWithMeta(sourceFilePath, targetFilePath);
		}

		private void ReplaceBootFilesAfterBoot()
		{
			IPivotDrafter pivotDrafter = this.commitParameters.PivotDrafter;
			string pathInMirageBootDir = PathUtils.FullPath(this.systemPartitionPath, "Boot.Mirage");
			string liveBootDirname = PathUtils.FullPath(this.systemPartitionPath, this.liveMachineBootPath);
			string liveBootDirnameBackup = liveBootDirname + ".Mirage.orig";
			// Only the first path segment is used: Boot for MBR, EFI for GPT. The whole top-level
			// folder of that name under Windows.Old has its scheduled moves undone.
			string bootContainingFolderRelativePath = this.liveMachineBootPath.Split('\\')[0];
			string[] dirsToUndo = new[] { PathUtils.FullPath("Windows.Old", bootContainingFolderRelativePath) };
			string[] filesToUndo = new string[0];
			UndoPivotChangesOnWindowsPartition(dirsToUndo, filesToUndo);
			// Order matters. The live boot folder is first moved aside to its .orig-suffixed
			// backup, which frees its name for the staging folder moved in by the next line. For
			// GPT this swaps EFI\Microsoft\Boot; for MBR it swaps Boot.
			pivotDrafter.MovePriorityDirAfterBootNotPrepended(liveBootDirname, liveBootDirnameBackup);
			pivotDrafter.MovePriorityDirAfterBootNotPrepended(pathInMirageBootDir, liveBootDirname);
		}

		private void CloneLiveBcdFile()
		{
			// The live BCD is unloaded before its file on the system partition is cloned into the
			// staging folder as BCD.
			T.Self.GetBcdUtils().UnloadLiveBcd();
			string liveBcdPath = PathUtils.FullPathWithGlobalRootPrefix(this.systemPartitionPath, this.bcdHivePath);
			string pathToCloneLiveBcdTo = GetPathInMirageBootDir("BCD");
			UnsafeCloneFileWithMeta(liveBcdPath, pathToCloneLiveBcdTo);
		}

		private void CopyFutureBootFilesToLiveSystemPartition()
		{
			string whereToCopy = GetMirageBootDir();
			string wherefromToCopy = PathUtils.FullPath(this.stagingBootFolder, this.bootDirectory);
			T.Self.CloneDirectoryRecursively(wherefromToCopy, whereToCopy);
		}

		private void CopyFutureBootFontsFilesToLiveSystemPartition()
		{
			string whereToCopy = GetPathInMirageBootDir("Fonts");
			string wherefromToCopy = PathUtils.FullPath(this.stagingBootFolder, "Fonts");
			T.Self.CloneDirectoryRecursively(wherefromToCopy, whereToCopy);
		}

		private string GetMirageBootDir()
		{
			// This path carries the \\?\GLOBALROOT prefix, unlike the unprefixed staging path
			// built in ReplaceBootFilesAfterBoot.
			return PathUtils.FullPathWithGlobalRootPrefix(this.systemPartitionPath, "Boot.Mirage");
		}

		private string GetPathInMirageBootDir(string subPath)
		{
			return PathUtils.FullPathWithGlobalRootPrefix(this.systemPartitionPath, "Boot.Mirage", subPath);
		}
	}
}
