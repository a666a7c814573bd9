/*
 * Runs before a commit and carries one product's registry subtrees and data directories across a
 * restore, rebase, image download or migration, but only when its registry key is found in the
 * local software hive or in the loaded merged hive. OnPreCommit first stores the commit parameters
 * and records, for the local, merged and new base hives, whether the product is present and
 * whether each hive is XP or 64-bit. Go then dispatches on the commit operation. Each handler
 * checks that these flags agree before it copies keys into the merged hive or schedules directory
 * moves through the PivotDrafter. A mismatch or any exception ends in ReportError, which always
 * reports under SOPHOS_SAFEGUARD_SHIM_FAILED.
 */
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using System;

namespace Ralsalia.Desktop.Shims
{
	public class SophosSafeGuardShim : IOnPreCommit
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(SophosSafeGuardShim));
		private const int CSIDL_PROGRAM_FILESX86 = 0x2a;
		/// <summary>
		/// Kept by Initialize so later steps can reach the hives, the report and the PivotDrafter
		/// without passing them along; it holds whatever the most recent OnPreCommit call supplied.
		/// </summary>
		private CommitParameters commitParameters;
		
		/// <summary>
		/// Filled once per commit by Initialize, before any key is cloned; every handler reads
		/// these flags instead of querying the registry again.
		/// </summary>
		private bool sophosInstalledInLocal;
		private bool sophosInstalledInMerged;
		private bool sophosInstalledInNewBaseLayer;
		private bool isXpInLocal; 
		private bool isXpInMerged;
		private bool is64BitInLocal;
		private bool is64BitInMerged;
		
		#region IOnPreCommit Members

		public void OnPreCommit(CommitParameters commitParameters)
		{
			// Initialize has to run before Go, because every decision reads the flags and
			// commitParameters that it sets.
			Initialize(commitParameters);

			Go();
		}

		private void Initialize(CommitParameters commitParameters)
		{
			this.commitParameters = commitParameters;

			// The prefix "software" and the Loaded...Hive names are both joined under
			// HKEY_LOCAL_MACHINE by SophosInstalled, so one check covers the local hive and the
			// loaded hives alike.
			sophosInstalledInLocal = SophosInstalled("software");
			sophosInstalledInMerged = SophosInstalled(commitParameters.LoadedMergedSoftwareHive);

			// When no new base hive is loaded, the product counts as absent there, so the rebase
			// check reports a mismatch.
			if (commitParameters.LoadedNewBiSoftwareHive != null)
			{
				sophosInstalledInNewBaseLayer = SophosInstalled(commitParameters.LoadedNewBiSoftwareHive);
			}
			else
			{
				sophosInstalledInNewBaseLayer = false;
			}

			isXpInMerged = T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive);
			isXpInLocal = T.Self.IsXpHive("software");

			is64BitInLocal = T.Self.Is64BitHive("software");
			is64BitInMerged = T.Self.Is64BitHive(commitParameters.LoadedMergedSoftwareHive);
		}

		#endregion

		private void Go()
		{
			// The new base layer alone never triggers the shim: if only that hive has the product,
			// the commit passes through untouched.
			if (!sophosInstalledInLocal && !sophosInstalledInMerged)
			{
				return;
			}

			logger.Info("Sophos SafeGuard detected.");

			// Any exception from the handlers is logged and turned into a reported error, so it
			// does not propagate out of OnPreCommit.
			try
			{
				UnsafeGo();
			}
			catch (Exception e)
			{
				logger.ErrorFormat("Exception caught, failing commit: {0}", e);
				
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_SHIM_FAILED);
			}
		}

		private void UnsafeGo()
		{
			// Operations other than these four pass through unchanged.
			switch (commitParameters.Operation)
			{
				case CommitOperation.Restore:
					HandleRestore();
					break;
				case CommitOperation.Rebase:
					HandleRebase();
					break;
				case CommitOperation.DownloadImage:
					HandleDownloadImage();
					break;
				case CommitOperation.Migration:
					HandleMigration();
					break;
				default:
					// Nothing to do here
					break;
			}
		}

		private void HandleRestore()
		{
			// Example: local XP 32-bit with merged XP 32-bit takes the same-OS path; merged XP
			// with local non-XP takes the revert path; local XP with merged non-XP, or the same OS
			// with different bitness, is reported as an error.
			if (IsSameOsAndBitness())
			{
				HandleRestoreSameOs();
			}
			else if (IsRevertFrom7ToXP())
			{
				HandleRestoreRevert7ToXp();
			}
			else
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_DIFFERENT_OS_ON_RESTORE);
			}
		}

		private bool IsNonMatchingSophosForRestore()
		{
			// Go has already ensured that at least one side has the product, so a false result
			// here means both sides have it.
			if (!sophosInstalledInLocal && sophosInstalledInMerged)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_CVD_ONLY_ON_RESTORE);
				return true;
			}

			if (sophosInstalledInLocal && !sophosInstalledInMerged)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_RESTORE);
				return true;
			}

			return false;
		}

		private bool IsNonMatchingSophosForRebase()
		{
			if (!sophosInstalledInLocal && sophosInstalledInMerged)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_CVD_ONLY_ON_REBASE);
				return true;
			}

			if (sophosInstalledInLocal && !sophosInstalledInMerged)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_REBASE);
				return true;
			}

			// Rebase also requires the product in the new base hive, and it reports this case with
			// the CVD-only code.
			if (!sophosInstalledInNewBaseLayer)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_CVD_ONLY_ON_REBASE);
				return true;
			}

			return false;
		}

		private void HandleRestoreSameOs()
		{
			if (IsNonMatchingSophosForRestore())
			{
				return;
			}
			
			PreserveSophosKeys();
			MergeVolumesIfNeeded();
		}

		private void HandleRestoreRevert7ToXp()
		{
			if (IsNonMatchingSophosForRestore())
			{
				return;
			}

			// The data directory moves whatever the bitness. On 64-bit local, the keys are copied
			// from software\Wow6432Node and MachCert is taken from the x86 program files folder;
			// on 32-bit, only the plain key copy runs.
			PreserveSophosProgramDataForRevert();

			if (is64BitInLocal)
			{
				PreserveSophosKeysFromWow6432Node();
				PreserveSophosProgramFilesForRevert();
			}
			else
			{
				PreserveSophosKeys();
			}
		}
		
		private void HandleRebase()
		{
			// Only the XP flags are compared here; unlike restore, rebase does not check bitness.
			if (DifferentOsVersion())
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_DIFFERENT_OS_ON_REBASE);
				return;
			}

			if (IsNonMatchingSophosForRebase())
			{
				return;
			}

			PreserveSophosKeys();
			MergeVolumesIfNeeded();
		}

		private void HandleDownloadImage()
		{
			// Presence is compared between local and the new base hive rather than the merged
			// hive, and a mismatch stops the step.
			if (!sophosInstalledInLocal && sophosInstalledInNewBaseLayer)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_BI_ONLY_ON_DOWNLOAD_IMAGE);
				return;
			}

			if (sophosInstalledInLocal && !sophosInstalledInNewBaseLayer)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_DOWNLOAD_IMAGE);
				return;
			}

			PreserveSophosKeys();
		}

		private void HandleMigration()
		{	
			if (!sophosInstalledInLocal && sophosInstalledInMerged)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_BI_ONLY_ON_MIGRATION);
				return;
			}

			if (sophosInstalledInLocal && !sophosInstalledInMerged)
			{
				ReportError(DesktopMessageCode.SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_MIGRATION);
				return;
			}

			// Migration is the only path that pulls directories out of Windows.Old.
			FixSophosForXpTo7Migration();
		}

		private void FixSophosForXpTo7Migration()
		{
			IFutureSystem futureSystem = T.Self.GetFutureSystem();
			
			// A 64-bit merged hive gets the keys under its Wow6432Node and MachCert in the x86
			// program files path; otherwise both go to the plain locations.
			if (is64BitInMerged)
			{
				PreserveSophosKeysIntoWow6432Node();
				PreserveOldSophosDirectories(futureSystem.ProgramFilesX86Path);
			}
			else
			{
				PreserveSophosKeys();
				PreserveOldSophosDirectories(futureSystem.ProgramFilesPath);
			}
		}

		private bool DifferentOsVersion()
		{
			return isXpInLocal != isXpInMerged;
		}

		private bool IsRevertFrom7ToXP()
		{			
			return isXpInMerged && !isXpInLocal;
		}

		private bool IsSameOsAndBitness()
		{
			return isXpInLocal == isXpInMerged
				&& is64BitInLocal == is64BitInMerged;
		}
		
		/// <summary>
		/// The given code chooses the message text, but the numeric code is always
		/// SOPHOS_SAFEGUARD_SHIM_FAILED.
		/// </summary>
		private void ReportError(DesktopMessageCode code)
		{
			commitParameters.Report.ReportError(
				DesktopMessageCode.SOPHOS_SAFEGUARD_SHIM_FAILED,
				Ralsalia.Common.Resources.EventCode.GetDesktopMessage((long)code));
		}
		
		private bool SophosInstalled(string prefix)
		{
			// This is a presence test only: the product counts as installed when this subkey,
			// joined under the given prefix, opens for reading, and its values are never checked.
			string path = PathUtils.FullPath(prefix, @"Utimaco\SafeGuard Enterprise");
			using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read))
			{
				// key is null when the open fails, and the using block disposes it only when a key
				// was returned.
				return key != null;
			}

		}

		/// <summary>
		/// Same per-key loop as the parameterless overload, but the source and target prefixes may
		/// differ; the Wow6432Node copies rely on this.
		/// </summary>
		private void PreserveSophosKeys(string sourcePrefix, string targetPrefix)
		{
			foreach (string sensitiveKey in Constants.SophosSafeGuardKeysToPreserve)
			{
				string fullPathSource = PathUtils.FullPath(sourcePrefix, sensitiveKey);
				string fullPathTarget = PathUtils.FullPath(targetPrefix, sensitiveKey);
				SafeCloneSubtree(fullPathSource, fullPathTarget);
			}
		}

		/// <summary>
		/// A clone failure is tolerated only for the optional subkey; any other failure propagates
		/// up to Go and is reported there.
		/// </summary>
		private static void SafeCloneSubtree(string sourcePath, string mergedPath)
		{
			try
			{
				T.Self.CloneSubtree(sourcePath, mergedPath);
			}
			catch (Exception e)
			{
				SupressExceptionIfOptionalSubtree(sourcePath, e);
			}
		}

		private static void SupressExceptionIfOptionalSubtree(string sourcePath, Exception e)
		{
			// The match uses the default case-sensitive EndsWith, so only this exact spelling
			// counts as optional.
			if (sourcePath.EndsWith(@"Utimaco\SGSSO"))
			{
				logger.WarnFormat("Failed to clone SafeGuard key '{0}'. "
						+ "This is key is optional in Sophos. exception:{1}",
						sourcePath, e);
					return;
			}

			// Rethrowing lets the failure reach Go's catch, which reports it.
			throw e;
		}

		private void PreserveSophosKeysIntoWow6432Node()
		{
			logger.Info("Preserving Sophos SafeGuard keys into Wow6432Node");
			// Copies from local software into the merged hive's Wow6432Node, the view that 32-bit
			// programs read on 64-bit Windows.
			PreserveSophosKeys("software", PathUtils.FullPath(commitParameters.LoadedMergedSoftwareHive, "Wow6432Node"));
		}

		private void PreserveSophosKeysFromWow6432Node()
		{
			logger.Info("Preserving Sophos SafeGuard keys from Wow6432Node");
			// Reverse direction: copies from local software\Wow6432Node back to the plain merged
			// hive.
			PreserveSophosKeys(PathUtils.FullPath("software", "Wow6432Node"), commitParameters.LoadedMergedSoftwareHive); 
		}

		private void PreserveSophosProgramDataForRevert()
		{
			IFutureSystem futureSystem = T.Self.GetFutureSystem();
			// The source is the all-users app data folder as the default user sees it now; the
			// target is the future system's ProgramData directory.
			string allUsersAppDataFolder = T.Self.GetSpecialFolderAsDefaultUser(Win32Defs.CSIDL_COMMON_APPDATA);
			string unexpectedSophosPath = PathUtils.FullPath(allUsersAppDataFolder, @"Utimaco\SafeGuard Enterprise");
			string expectedSophosPath = PathUtils.FullPath(futureSystem.ProgramDataDirectory, @"Utimaco\SafeGuard Enterprise");
			
			// Any existing target directory is scheduled to move aside first, and only then is the
			// source moved onto that path.
			EvictAfterBoot(expectedSophosPath);
			
			commitParameters.PivotDrafter.MoveDirAfterBoot(unexpectedSophosPath, expectedSophosPath);
			
			logger.DebugFormat("PreserveSophosProgramDataForRevert: Injecting Sophos dir after boot: {0}->{1}",
				unexpectedSophosPath,
				expectedSophosPath);
		}

		private void PreserveSophosProgramFilesForRevert()
		{
			IFutureSystem futureSystem = T.Self.GetFutureSystem();
			string programFilesFolder = T.Self.GetSpecialFolderAsDefaultUser(CSIDL_PROGRAM_FILESX86);
			string unexpectedSophosPath = PathUtils.FullPath(programFilesFolder, @"Sophos\SafeGuard Enterprise\MachCert");
			string expectedSophosPath = PathUtils.FullPath(futureSystem.ProgramFilesPath, @"Sophos\SafeGuard Enterprise\MachCert");
			
			EvictAfterBoot(expectedSophosPath);
			
			commitParameters.PivotDrafter.MoveDirAfterBoot(unexpectedSophosPath, expectedSophosPath);
			
			logger.DebugFormat("PreserveSophosProgramFilesInRevert: Injecting Sophos dir after boot: {0}->{1}",
				unexpectedSophosPath,
				expectedSophosPath);
		}

		/// <summary>
		/// Copies each listed key from the local software hive to the same relative path in the
		/// merged hive.
		/// </summary>
		private void PreserveSophosKeys()
		{
			logger.Info("Preserving Sophos SafeGuard keys");
			foreach (string sensitiveKey in Constants.SophosSafeGuardKeysToPreserve)
			{
				CloneSubtree("software", commitParameters.LoadedMergedSoftwareHive, sensitiveKey);
			}
		}
		
		private void CloneSubtree(string sourcePrefix, string targetPrefix, string suffix)
		{
			string fullPathSource = PathUtils.FullPath(sourcePrefix, suffix);
			string fullPathTarget = PathUtils.FullPath(targetPrefix, suffix);

			SafeCloneSubtree(fullPathSource, fullPathTarget);
		}

		private void MergeVolumesIfNeeded()
		{
			// Volumes are merged only when the local hive is XP; same-OS restore and rebase call
			// this after copying the keys.
			if (isXpInLocal)
			{
				logger.Trace("Merging volumes");
				T.Self.MergeVolumesFromLocal(commitParameters.LoadedMergedSystemHive);
			}
		}
		
		private void PreserveOldSophosDirectories(string futureProgramFilesPath)
		{
			IFutureSystem futureSystem = T.Self.GetFutureSystem();
			
			string programDataDir = PathUtils.FullPath(futureSystem.ProgramDataDirectory, "Utimaco\\SafeGuard Enterprise");
			string programFilesDir = PathUtils.FullPath(futureProgramFilesPath, "Sophos\\SafeGuard Enterprise\\MachCert");

			// Both sources are macro paths, expanded and then rebased under the system volume's
			// Windows.Old directory.
			InjectDirFromOldAfterBoot(@"%programdata%\Utimaco\SafeGuard Enterprise", programDataDir);
			InjectDirFromOldAfterBoot(@"%programfiles%\Sophos\SafeGuard Enterprise\MachCert", programFilesDir);
		}

		private void InjectDirFromOldAfterBoot(string unexpandedSophosPath, string futurePath)
		{
			string windowsOldDir = PathUtils.FullPath(T.Self.GetSystemVolume(), "Windows.Old");
			string sophosPathInWindowsOldDir = GetWindowsOldPath(windowsOldDir, unexpandedSophosPath);
			
			EvictAfterBoot(futurePath);
			
			commitParameters.PivotDrafter.MoveDirAfterBoot(sophosPathInWindowsOldDir, futurePath);
			
			logger.DebugFormat("Injecting Sophos dir after boot: {0}->{1}",
				sophosPathInWindowsOldDir,
				futurePath);
		}
		
		private void EvictAfterBoot(string path)
		{
			// The evicted directory is renamed into the eviction directory as DirName of the path
			// plus a random suffix, so repeated evictions of the same name do not collide.
			string nobody = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir), PathUtils.DirName(path) + T.Self.Random());
			commitParameters.PivotDrafter.MoveDirAfterBoot(path, nobody);
		}

		private string GetWindowsOldPath(string windowsOldDir, string unexpandedString)
		{
			// Only the first expansion is used; its volume is stripped and the remainder is joined
			// under Windows.Old.
			string expandedOne = commitParameters.ManifestCatalog.CvdMacroExpander.Expand(unexpandedString)[0];

			return PathUtils.FullPath(
					windowsOldDir,
					PathUtils.PathWithoutVolume(expandedOne));
		}
	}
}
