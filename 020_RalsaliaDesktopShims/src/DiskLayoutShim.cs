using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

using Microsoft.Win32;

namespace Ralsalia.Desktop.Shims
{
/// <summary>
/// A shim that fixes the disk layout info
/// </summary>
public class DiskLayoutShim : IOnPreCommit, IOnStartup
{
	private static readonly ILogger logger = LogFactory.GetLogger(typeof(DiskLayoutShim));

	private string loadedFutureSystemKeyPath;
	private string loadedFutureSoftwareKeyPath;
	private string loadedControlSetKeyPath;
	private CommitParameters commitParameters;
	private OSVersion localSpecificOsVersion;
	private OSVersion localOsFamily;
	private OSVersion futureOsFamily;
	private PartitionStyle partitionStyle;

	public void OnPreCommit(CommitParameters commitParameters)
	{
		Initialize(commitParameters);
		Go();
	}

	private void Initialize(CommitParameters commitParameters)
	{
		this.commitParameters = commitParameters;
		loadedControlSetKeyPath = commitParameters.LoadedMergedSystemHive;
		loadedFutureSoftwareKeyPath = commitParameters.LoadedMergedSoftwareHive;
		// The merged SYSTEM hive path points at the control set, so its parent is the root of the
		// future SYSTEM hive.
		loadedFutureSystemKeyPath = PathUtils.DirName(loadedControlSetKeyPath);
		// "software" here is the live machine's hive, while the future family below comes from the
		// merged hive.
		localOsFamily = T.Self.GetOsFamilyVersion("software");
		localSpecificOsVersion = T.Self.GetSpecificOsVersion();
		futureOsFamily = T.Self.GetOsFamilyVersion(commitParameters.LoadedMergedSoftwareHive);
	}

	private void Go()
	{
		logger.DebugFormat("Go: loadedSystemKeyPath = {0} loadedControlSetKeyPath = {1}", loadedFutureSystemKeyPath, loadedControlSetKeyPath);
		// A download only schedules the bootstat.dat move; the partition style is never queried on
		// this path.
		if (commitParameters.Operation == CommitOperation.DownloadImage)
		{
			HandleDownloadImageIfNeeded();
			return;
		}

		// The partition style must be known before both branches, since each passes it on.
		partitionStyle = GetWindowsPartitionStyle();

		if (IsWinPe())
		{
			GoWinPe();
			return;
		}

		GoNonWinPe();
	}

	private void HandleDownloadImageIfNeeded()
	{
		if (!IsBiUpdate())
		{
			logger.Trace("Not BL update, doing nothing");
			return;
		}

		if (!OsVersionUtils.IsWin10OrLaterAnyBitness(futureOsFamily))
		{
			logger.Trace("BL update on irrelevant OS, doing nothing");
			return;
		}

		logger.Debug("Scheduling replacing of bootstat.dat for Win10 BL update");
		DiskLayoutUtils.ScheduleMoveBootStatFile(commitParameters.PivotDrafter);
	}

	private bool IsBiUpdate()
	{
		// A changeset image in the manifest ingredients marks a base image update; a null at any
		// level means it is not one.
		return commitParameters.ManifestCatalog != null && commitParameters.ManifestCatalog.ImageIngredients != null &&
			commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null;
	}

	private void GoNonWinPe()
	{
		// The boot configuration is fixed first, then disk manager and mount data are carried over
		// from the running system.
		FixBootConfiguration();
		PreserveDiskManagerServices();
		if (ShouldFixSystemRestore())
		{
			FixSystemRestore();
		}
		PreserveMountedDevices();
	}

	private void GoWinPe()
	{
		T.Self.FixDiskLayoutFromWinPe(commitParameters, partitionStyle, futureOsFamily);
	}

	private void PreserveDiskManagerServices()
	{
		// The values are copied from the live CurrentControlSet into the merged control set, so
		// the running system's disk manager settings survive.
		CloneControlSetKeyValues("\\Services\\Dmio\\Boot Info");
		CloneControlSetKeyValues("\\Services\\Dmio\\Boot Info\\Primary Disk Group");
		CloneControlSetKeyValues("\\Services\\dmboot");
	}

	private void CloneControlSetKeyValues(string controlSetSuffix)
	{
		string systemKeyPath = PathUtils.FullPath("System\\CurrentControlSet", controlSetSuffix);
		string controlSetKeyPath = PathUtils.FullPath(loadedControlSetKeyPath, controlSetSuffix);
		T.Self.CloneValues(systemKeyPath, controlSetKeyPath);
	}

	private bool IsWinPe()
	{
		return localSpecificOsVersion == OSVersion.WinPe;
	}

	/// <summary>
	/// MountedDevices sits at the root of the SYSTEM hive, not under a control set, so the future
	/// hive root is used.
	/// </summary>
	private void PreserveMountedDevices()
	{
		string systemKeyPath = PathUtils.FullPath("System", "\\MountedDevices");
		string loadedMountedDevicesKeyPath = PathUtils.FullPath(loadedFutureSystemKeyPath, "\\MountedDevices");
		T.Self.CloneValues(systemKeyPath, loadedMountedDevicesKeyPath);
	}

	[SuppressMessage("Microsoft.MSInternal", "CA908:AvoidTypesThatRequireJitCompilationInPrecompiledAssemblies", Justification = "Audited")]
	private void FixBootConfiguration()
	{
		switch (commitParameters.Operation)
		{
			case CommitOperation.Migration:
				FixBootConfigurationForMigration();
				break;
			case CommitOperation.Restore:
			case CommitOperation.Rebase:
				FixBootConfigurationForRestore();
				break;
		}
	}

	private void FixBootConfigurationForMigration()
	{
		// XP provisioning takes the restore path even during a migration.
		if (IsXpProvisioning())
		{
			FixBootConfigurationForRestore();
			return;
		}

		FixBootConfigurationForNonXpMigration();
	}

	private bool IsXpProvisioning()
	{
		return futureOsFamily == OSVersion.XP;
	}

	private void FixBootConfigurationForNonXpMigration()
	{
		ScheduleMoveBootStatFile();
		ScheduleRebuildBcdIfNeeded();
		// The partition style is queried again here because this path can also run after a
		// download step.
		partitionStyle = GetWindowsPartitionStyle();
		if (OsVersionUtils.IsWin8OrLaterAnyBitness(futureOsFamily))
		{
			T.Self.SetupSystemPartitionForFutureWin8OrLater(commitParameters, partitionStyle);
		}
		else
		{
			T.Self.SetupSystemPartitionForFutureWin7(commitParameters, futureOsFamily, partitionStyle);
		}
	}

	private void ScheduleRebuildBcdIfNeeded()
	{
		DiskLayoutUtils.ScheduleRebuildBcdIfNeeded(loadedFutureSoftwareKeyPath, partitionStyle);
	}

	private static void SetNeedBcdRebuildToValue(bool needsRebuild, string softwareKeyPath)
	{
		T.Self.SetVolatileConfigurationBoolValue("NeedBcdRebuild", needsRebuild, softwareKeyPath);
	}

	private bool IsGpt()
	{
		return partitionStyle == PartitionStyle.PARTITION_STYLE_GPT;
	}

	[SuppressMessage("Microsoft.MSInternal", "CA908:AvoidTypesThatRequireJitCompilationInPrecompiledAssemblies", Justification = "Audited")]
	private PartitionStyle GetWindowsPartitionStyle()
	{
		// Only the drive letter is used, lowercased, to find the disk number.
		char systemVolume = T.Self.GetSystemVolume().ToLowerInvariant()[0];
		uint diskNumber = T.Self.GetDiskNumber(systemVolume);
		return T.Self.GetDiskPartitionStyle(diskNumber);
	}

	private void FixBootConfigurationForRestore()
	{
		T.Self.FixBootConfigurationForRestore(commitParameters, futureOsFamily, localOsFamily, partitionStyle);
	}

	private void ScheduleMoveBootStatFile()
	{
		DiskLayoutUtils.ScheduleMoveBootStatFile(commitParameters.PivotDrafter);
	}

	private bool ShouldFixSystemRestore()
	{
		switch (commitParameters.Operation)
		{
			case CommitOperation.Restore:
			case CommitOperation.Rebase:
			case CommitOperation.Migration:
				// Clone and any unknown operation never touch system restore.
				return futureOsFamily != OSVersion.XP; // XP Doesn't have SPP
			case CommitOperation.RestoreUserData:
			default:
				return false;
		}
	}

	private void FixSystemRestore()
	{
		T.Self.SolderSPP(commitParameters.LoadedMergedSoftwareHive, commitParameters.LoadedMergedSystemHive);
	}

	public void OnStartup(IStartupReport startupReport)
	{
		// Version 5 is treated as XP, which has no BCD, so the startup work is skipped.
		if (IsXp())
		{
			logger.InfoFormat("OnStartup: XP, doing nothing");
			return;
		}

		partitionStyle = GetWindowsPartitionStyle();
		DeleteOrigBootFolder();
		RebuildBcdIfNeeded();
	}

	private void RebuildBcdIfNeeded()
	{
		IVolatileConfiguration volatileConfig = T.Self.GetVolatileConfiguration();
		// The flag defaults to false, so a missing value means no rebuild.
		if (!volatileConfig.GetBoolValue("NeedBcdRebuild", false))
		{
			return;
		}

		RebuildNormalizedLocalBcd();
		// The flag is cleared even if the rebuild failed, because the errors are caught inside; a
		// failed rebuild is therefore not retried on the next startup.
		ClearNeedBcdRebuild();
	}

	private void UnsafeNormalizeDefaultOsWinloadPath()
	{
		string osGuid = GetDefaultOsGuid();
		// The default OS entry's element 12000002 holds the path to its boot application.
		string fullPath = PathUtils.FullPath("BCD00000000\\Objects", osGuid, "Elements", "12000002");

		using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullPath, Win32Defs.RegSAM.AllAccess))
		{
			if (key == null)
			{
				throw new Exception("Failed to normalize default OS application path");
			}

			// The key is given the ACL of HKLM\software before it is written; on failure the error
			// is logged and rethrown, which aborts the rebuild.
			SetSystemWritePermissions(key, fullPath);

			key.SetValue(NativeRegistryValue.FromString("Element", WinloadPath()));
		}
	}

	private string WinloadPath()
	{
		// GPT disks boot the EFI loader and MBR disks boot the exe loader.
		return IsGpt() ? "\\Windows\\system32\\winload.efi" : "\\Windows\\system32\\winload.exe";
	}

	private static void SetSystemWritePermissions(INativeKey key, string keyPath)
	{
		try
		{
			using (INativeKey softwareKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, "software", Win32Defs.RegSAM.Read))
			{
				key.CopySecurity(softwareKey);
			}
		}
		catch (SecurityWrapperException e)
		{
			logger.WarnFormat("UnsafeNormalizeDefaultOsWinloadPath: failed to copy registry ACL for {0}, error {1}", keyPath, e.Message);
			throw;
		}
	}

	private void RebuildNormalizedLocalBcd()
	{
		try
		{
			UnsafeNormalizeDefaultOsWinloadPath();
			UnsafeRebuildLocalBcd();
		}
		catch (QuitEventException)
		{
			logger.Trace("Detected quit event during attempt to rebuild local BCD. Giving up");
		}
		catch (Exception e)
		{
			logger.WarnFormat("Failed to rebuild local BCD, error: {0}", e.Message);
		}
		finally
		{
			// The live BCD is unloaded even when normalizing or rebuilding fails, including on a
			// quit event.
			T.Self.GetBcdUtils().UnloadLiveBcd();
		}
	}

	private void UnsafeRebuildLocalBcd()
	{
		logger.Trace("Performing rebuild of local BCD");

		int exitCode;
		string arguments = ComposeBcdRebuildCommand();
		// When the timeout or a quit ends the command, only a timeout event is logged and the exit
		// code is not checked.
		bool terminated = T.Self.ShellExecuteTillQuit("cmd", arguments, Constants.BcdbootTimeout, out exitCode);
		if (terminated)
		{
			T.Self.GetEventLogger().Log(EventLogEntryType.Warning, EventCodes.MajorCode.BCD_REBUILD, EventCodes.MinorCode.RUNNING_BCDBOOT_TIMED_OUT);
			return;
		}

		if (exitCode != 0)
		{
			T.Self.GetEventLogger().Log(EventLogEntryType.Warning, EventCodes.MajorCode.BCD_REBUILD, EventCodes.MinorCode.BCDBOOT_FAILED_RANGE, exitCode.ToString(CultureInfo.InvariantCulture));
		}
	}

	private static void ClearNeedBcdRebuild()
	{
		SetNeedBcdRebuildToValue(needsRebuild: false, softwareKeyPath: "software");
	}

	private static string ComposeBcdRebuildCommand()
	{
		// Example: "/c bcdboot.exe C:\Windows /l en-us" when the base path is C:\Windows and the
		// locale is en-us.
		return string.Format("/c bcdboot.exe {0} /l {1}", T.Self.GetPathLore().GetPath(SpecialPath.WindowsDir), T.Self.GetBcdUtils().GetLiveBcdLocale());
	}

	private static string GetDefaultOsGuid()
	{
		// Loads the live BCD into the registry; RebuildNormalizedLocalBcd unloads it in its
		// finally block.
		T.Self.GetBcdUtils().LoadLiveBcd();
		using (INativeKey guidSubKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, @"BCD00000000\Objects\{9dea862c-5cdd-4e70-acc1-f32b344d4795}\Elements\23000003", Win32Defs.RegSAM.Read))
		{
			if (guidSubKey == null)
			{
				throw new Win32Exception("Missing Default OS Guid subkey");
			}

			string osGuid = NativeRegistryValue.AsString(guidSubKey.GetValue("Element"));
			if (osGuid == null)
			{
				throw new Win32Exception("Missing Default OS Guid value");
			}

			return osGuid;
		}
	}

	private void DeleteOrigBootFolder()
	{
		string systemDrive = T.Self.SeekSystemPartitionPath();
		// The ".Mirage.orig" copies of both the EFI and the legacy boot folders are removed if
		// they exist.
		string efiOldBootPath = PathUtils.FullPathWithGlobalRootNoPrefix(systemDrive, "EFI\\Microsoft\\Boot") + ".Mirage.orig";
		string legacyOldBootPath = PathUtils.FullPathWithGlobalRootNoPrefix(systemDrive, "Boot") + ".Mirage.orig";
		DeleteBootFolderIfNeeded(efiOldBootPath);
		DeleteBootFolderIfNeeded(legacyOldBootPath);
	}

	private void DeleteBootFolderIfNeeded(string bootFolderPath)
	{
		if (!T.Self.GetWin32FileSystem().DirectoryExists(bootFolderPath))
		{
			return;
		}

		logger.InfoFormat("Deleting old boot folder {0}", bootFolderPath);
		T.Self.RecursiveDirectoryDelete(bootFolderPath);
	}

	private static bool IsXp()
	{
		return T.Self.GetOsVersion().Version.Major == 5;
	}
}

}
