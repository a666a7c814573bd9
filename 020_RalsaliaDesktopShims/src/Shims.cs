/*
 * Registry and file-system shims that run at the desktop service's startup, pre-commit, user-data
 * restore and upload-preparation stages. LogonMessageShim, at pre-commit or user-data restore,
 * puts a logon message into the future system: on Windows 8 or later hives it sets or extends the
 * Winlogon legal-notice values, otherwise it generates wallpapers and points the default-user or
 * OEM logon background at them. At startup it runs the matching restore branch against the live
 * system. McAfeeShim deletes an AgentGUID value from the merged software hive during the same
 * commit stages. MigrationPrepShim, on a reference machine, copies boot files onto the Windows
 * volume and creates a local user. OfficeProber tests whether a path is one of two launchers under
 * the future Windows Installer folder.
 */
using Ralsalia.Common.DesktopUtils;
namespace Ralsalia.Desktop.Shims
{
    using System;
    using System.IO;
    using Ralsalia.Common;
    using Ralsalia.Common.DesktopUtils;
    using System.Text.RegularExpressions;
    using System.Security.AccessControl;
    using System.Linq;
    using System.Text;

    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Resources;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Service;
    using Ralsalia.Desktop.Tee;

    /// <summary>
    /// Instance fields are filled by whichever entry point runs: the path fields by
    /// SetupPathsForLocal or SetupPathsForFuture, and the commit fields by HandleOnPreCommit.
    /// Helpers read these fields instead of taking arguments, so each helper must run after the
    /// matching setter within the same call chain.
    /// </summary>
    public class LogonMessageShim : IOnStartup, IOnRestoreUserData, IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LogonMessageShim));
        // Set by HandleOnStartup
        public string programDir;
        /// <summary>
        /// programDir and the four paths derived from it describe the live system after
        /// SetupPathsForLocal and the future system after SetupPathsForFuture; the instance holds
        /// whichever set was written last.
        /// </summary>
        public string inPlaceBackgroundsDir;
        /// <summary>
        /// Holds the original oobe backgrounds folder while the generated backgrounds folder sits
        /// in its place.
        /// </summary>
        public string backupBackgroundsDir;
        public string mirageBackgroundsDir;
        public string mirageDefaultWallpaperPath;

        // Set by HandleOnPreCommit
        public CommitOperation operation;
        /// <summary>
        /// Key path under HKEY_LOCAL_MACHINE where the future merged software hive is loaded; the
        /// Winlogon, OEM-background and credential-provider lookups prefix their key paths with it.
        /// </summary>
        public string loadedMergedSoftwareHive;
        public IPathTranslator pathTranslator;
        /// <summary>
        /// Used only by SwitchBackgroundDirs, to schedule directory moves for after boot.
        /// </summary>
        public IPivotDrafter pivotDrafter;

        /// <summary>
        /// startupReport is not read; all startup work goes through HandleOnStartup.
        /// </summary>
        public void OnStartup(IStartupReport startupReport)
        {
            HandleOnStartup();
        }

        /// <summary>
        /// Unlike OnPreCommit, there is no operation filter here; every user-data restore runs the
        /// pre-commit logic.
        /// </summary>
        public void OnRestoreUserData(CommitParameters commitParameters)
        {
            HandleOnPreCommit(commitParameters.LoadedMergedSoftwareHive, commitParameters.FuturePathTranslator, commitParameters.PivotDrafter);
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // LiveAppDelivery commits skip the logon message; any other operation takes the same
            // path as a user-data restore.
            if (commitParameters.Operation == CommitOperation.LiveAppDelivery)
            {
                return;
            }

            HandleOnPreCommit(commitParameters.LoadedMergedSoftwareHive, commitParameters.FuturePathTranslator, commitParameters.PivotDrafter);
        }

        /// <summary>
        /// True when DomainInfos on ServerCvd is null. An empty but non-null collection returns
        /// false, so HandleOnPreCommit goes on to change the logon screen.
        /// </summary>
        public bool MachineWillNotBeRejoinedToDomainAndRestartedAfterBoot()
        {
            return T.Self.GetContainer().ServerCvd.DomainInfos == null;
        }

        /// <summary>
        /// Fills the path fields for the running system. The oobe backgrounds folder sits under the
        /// live system directory (held in liveSoftwareHivePath despite its name), and the service
        /// folders sit under the program directory looked up from the path lore. RestoreWallpaper
        /// calls this before any step that reads the fields.
        /// </summary>
        private void SetupPathsForLocal()
        {
            var pathLore = T.Self.GetPathLore();

            var liveSoftwareHivePath = pathLore.GetPath(SpecialPath.SystemDir);
            programDir = pathLore.GetPath(SpecialPath.ProgramDir);
            inPlaceBackgroundsDir = PathUtils.FullPath(liveSoftwareHivePath, @"oobe\info\backgrounds");
            backupBackgroundsDir = PathUtils.FullPath(programDir, "backgroundsBackup");
            mirageBackgroundsDir = PathUtils.FullPath(programDir, "backgrounds");
            mirageDefaultWallpaperPath = PathUtils.FullPath(programDir, "logon.bmp");
        }

        /// <summary>
        /// Same layout as SetupPathsForLocal, but rooted in the future system's system directory
        /// and program files folder. Here the program directory is built as a fixed subfolder of
        /// program files rather than looked up.
        /// </summary>
        private void SetupPathsForFuture()
        {
            var futureSystem = T.Self.GetFutureSystem();

            var systemDirectory = futureSystem.SystemDirectory;
            var programFilesDir = futureSystem.ProgramFilesPath;

            programDir = PathUtils.FullPath(programFilesDir, @"Ralsalia\Mirage Service");
            inPlaceBackgroundsDir = PathUtils.FullPath(systemDirectory, @"oobe\info\backgrounds");
            backupBackgroundsDir = PathUtils.FullPath(programDir, "backgroundsBackup");
            mirageBackgroundsDir = PathUtils.FullPath(programDir, "backgrounds");
            mirageDefaultWallpaperPath = PathUtils.FullPath(programDir, "logon.bmp");
        }

        /// <summary>
        /// Branches on the live OS: nothing on Vista, a legal-notice restore when the live software
        /// hive is Windows 8 or later, and a wallpaper restore otherwise. The domain and
        /// credential-provider checks of HandleOnPreCommit are not repeated here, so a restore runs
        /// even when pre-commit changed nothing. The OEM restore returns early when its backup
        /// value is absent.
        /// </summary>
        private void HandleOnStartup()
        {
            var liveOsVersion = T.Self.GetOsVersion();
            if (OsVersionUtils.IsVistaAnyBitness(liveOsVersion))
            {
                logger.DebugFormat("OnStartup: Doing nothing for Windows Vista.");
                return;
            }

            // "software" is the live hive's key name under HKEY_LOCAL_MACHINE, whereas pre-commit
            // tests the loaded merged hive.
            if (T.Self.IsWin8OrLaterHive("software"))
            {
                RestoreLegalNotice();
            }
            else
            {
                RestoreWallpaper(liveOsVersion);
            }
        }

        private void RestoreLegalNotice()
        {
            logger.DebugFormat("Restore legal notice");

            // Same Winlogon key and value names that SetWinlogonValueWithBackup writes in the
            // merged hive, addressed here in the live software hive.
            var keyPath = PathUtils.FullPath("software", @"Microsoft\Windows NT\CurrentVersion\Winlogon");
            T.Self.RestoreRegistryValue(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, "LegalNoticeCaption");
            T.Self.RestoreRegistryValue(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, "LegalNoticeText");
        }

        /// <summary>
        /// SetupPathsForLocal must run first, because RestoreOemBackgroundWin7 goes on to
        /// SwitchBackBackgroundDirs, which reads the path fields. XP restores default-user registry
        /// values; later versions restore the OEM flag and the folders.
        /// </summary>
        private void RestoreWallpaper(OperatingSystem liveOsVersion)
        {
            SetupPathsForLocal();

            if (OsVersionUtils.IsXp(liveOsVersion))
            {
                RestoreDefaultWallpaperXp();
            }
            else
            {
                // Win 7 or later.
                RestoreOemBackgroundWin7();
            }
        }

        /// <summary>
        /// Detects the provider by opening its key under the given hive prefix, and a null key
        /// means not installed. When the key opens, HandleOnPreCommit leaves the logon screen
        /// unchanged.
        /// </summary>
        private bool IsCredentialProviderInstalled(string softwareHivePrefix)
        {
            const string providerGuid = "{BA835B15-9E2B-4829-989F-C5A457560458}";

            var softwareHiveCredentialsKeyPath = PathUtils.FullPath(softwareHivePrefix,
                @"Microsoft\Windows\CurrentVersion\Authentication\Credential Providers",
                providerGuid);

            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, softwareHiveCredentialsKeyPath, Win32Defs.RegSAM.AllAccess))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Stores the parameters on the instance first, because the Winlogon, OEM-background and
        /// directory-switch helpers read them from fields. Guards then run in order: no domain
        /// rejoin expected, future OS is Vista, credential provider present. Any one of them ends
        /// the call with no change. Windows 8 or later hives get a legal notice, and older ones get
        /// a wallpaper.
        /// </summary>
        private void HandleOnPreCommit(string loadedMergedSoftwareHive, IPathTranslator pathTranslator, IPivotDrafter pivotDrafter)
        {
            this.loadedMergedSoftwareHive = loadedMergedSoftwareHive;
            this.pathTranslator = pathTranslator;
            this.pivotDrafter = pivotDrafter;

            if (MachineWillNotBeRejoinedToDomainAndRestartedAfterBoot())
            {
                logger.DebugFormat("OnPreCommit: Doing nothing because no domain rejoin is expected.");
                return;
            }

            // Read from the merged hive, so the decision is about the future OS, not the running
            // one.
            var futureOsVersion = T.Self.GetOsFamilyVersion(loadedMergedSoftwareHive);
            if (OsVersionUtils.IsVistaAnyBitness(futureOsVersion))
            {
                logger.DebugFormat("OnPreCommit: Doing nothing for Windows Vista.");
                return;
            }

            if (IsCredentialProviderInstalled(loadedMergedSoftwareHive))
            {
                logger.DebugFormat("OnPreCommit: Credential provider installed, doing nothing.");
                return;
            }

            if (T.Self.IsWin8OrLaterHive(loadedMergedSoftwareHive))
            {
                SetupLegalNotice();
            }
            else
            {
                SetupWallpaper(futureOsVersion);
            }
        }

        /// <summary>
        /// Missing values come back empty from GetWinlogonValue. Fresh values are written only when
        /// both caption and text are empty; otherwise the existing caption is kept and the message
        /// is appended to the text. Example: empty caption and text "Authorized use only" take the
        /// append path. The caption is rewritten as empty, and the text becomes "Authorized use
        /// only", a blank line, then the logon message.
        /// </summary>
        private void SetupLegalNotice()
        {
            logger.DebugFormat("Setting legal notice");

            var currentLegalCaption = GetWinlogonValue("LegalNoticeCaption");
            var currentLegalText = GetWinlogonValue("LegalNoticeText");

            if (string.IsNullOrEmpty(currentLegalCaption) && string.IsNullOrEmpty(currentLegalText))
            {
                SetupMirageLegalNotice();
            }
            else
            {
                AppendMirageLegalNotice(currentLegalCaption, currentLegalText);
            }
        }

        private void SetupMirageLegalNotice()
        {
            // The text is the same LogonWallpaperText that SetupWallpaper draws onto wallpapers.
            SetWinlogonValueWithBackup("LegalNoticeCaption", GetLegalNoticeCaption());
            SetWinlogonValueWithBackup("LegalNoticeText", UserMessages.LogonWallpaperText);
        }

        /// <summary>
        /// Defaults to the stock caption resource. When isRebranded is set and the brand is listed
        /// in Constants.LegalBrands, the caption comes from the resource named brand plus
        /// "LegalNoticeCaption"; for example, brand "X" reads key "XLegalNoticeCaption". A
        /// rebranded install with an unlisted brand keeps the stock caption.
        /// </summary>
        private static string GetLegalNoticeCaption()
        {
            var brandLegalNoticeCaption = UserMessages.LegalNoticeCaption;
            if (T.Self.GetConfiguration().GetConfigBool("isRebranded"))
            {
                var brand = T.Self.GetConfiguration().GetConfigString("brand");

                if (Constants.LegalBrands.Contains(brand))
                {
                    brandLegalNoticeCaption = UserMessages.ResourceManager.GetString(brand + "LegalNoticeCaption");
                }

            }
            return brandLegalNoticeCaption;
        }

        /// <summary>
        /// Writes a string value into the Winlogon key of the merged software hive through
        /// SetRegistryValueWithBackup; RestoreLegalNotice later restores values under the same key
        /// and names in the live hive.
        /// </summary>
        private void SetWinlogonValueWithBackup(string valueName, string valueContent)
        {
            var keyPath = PathUtils.FullPath(loadedMergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion\Winlogon");
            var value = NativeRegistryValue.FromString(valueName, valueContent);

            T.Self.SetRegistryValueWithBackup(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, value);
        }

        /// <summary>
        /// Maps a missing value (null) to an empty string, so callers always get a non-null string.
        /// </summary>
        private string GetWinlogonValue(string valueName)
        {
            var keyPath = PathUtils.FullPath(loadedMergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion\Winlogon");
            var currentLegalCaption = T.Self.GetRegistryStringValue(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, valueName);
            return currentLegalCaption == null ? string.Empty : currentLegalCaption;
        }

        private void AppendMirageLegalNotice(string currentLegalCaption, string currentLegalText)
        {
            SetWinlogonValueWithBackup("LegalNoticeCaption", currentLegalCaption);
            // The two CRLF pairs leave one blank line between the existing text and the appended
            // message.
            var mirageLegalNotice = string.Format("{0}\r\n\r\n{1}", currentLegalText, UserMessages.LogonWallpaperText);
            SetWinlogonValueWithBackup("LegalNoticeText", mirageLegalNotice);
        }

        /// <summary>
        /// Future paths must be set first, because PrepareBackgroundsDir, the XP hive edit and the
        /// folder switch all read them. Wallpapers are generated before the redirect, but a
        /// generation failure is only logged, and the redirect still proceeds.
        /// </summary>
        private void SetupWallpaper(OSVersion futureOsVersion)
        {
            SetupPathsForFuture();

            var wallpaperDir = PrepareBackgroundsDir(futureOsVersion);
            SafeGenerateLogonWallpapers(wallpaperDir, futureOsVersion, UserMessages.LogonWallpaperText);

            // XP points the default user's wallpaper at logon.bmp in programDir; later versions
            // turn on the OEM background flag and schedule the folder swap.
            if (futureOsVersion == OSVersion.XP)
            {
                SetMirageDefaultWallpaperXp();
            }
            else
            {
                SetOemBackgroundWin7();
                SwitchBackgroundDirs();
            }
        }

        /// <summary>
        /// Catches any exception and logs its type and message, so a failed generation does not
        /// stop the commit.
        /// </summary>
        private void SafeGenerateLogonWallpapers(string wallpaperDir, OSVersion osVersion, string text)
        {
            try
            {
                T.Self.GenerateLogonWallpapers(wallpaperDir, osVersion, text);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Unable to generate logon wallpapers: Exception type: {0}, Message: {1}", ex.GetType(), ex.Message);
            }
        }

        /// <summary>
        /// XP wallpapers go straight into programDir, where mirageDefaultWallpaperPath points.
        /// Other versions use the backgrounds subfolder, which is the same path as
        /// mirageBackgroundsDir and later becomes the oobe folder. The folder is created when
        /// missing.
        /// </summary>
        private string PrepareBackgroundsDir(OSVersion futureOsVersion)
        {
            var wallpaperDir = futureOsVersion == OSVersion.XP ?
                programDir : PathUtils.FullPath(programDir, "backgrounds");

            if (!Directory.Exists(wallpaperDir))
            {
                Directory.CreateDirectory(wallpaperDir);
            }

            return wallpaperDir;
        }

        /// <summary>
        /// Schedules two moves for after boot: the original oobe folder goes to the backup
        /// location, then the generated folder goes into the freed oobe location. The first move
        /// must come first, or the second would target an occupied path.
        /// </summary>
        private void SwitchBackgroundDirs()
        {
            pivotDrafter.MoveDirAfterBoot(inPlaceBackgroundsDir, backupBackgroundsDir);
            pivotDrafter.MoveDirAfterBoot(mirageBackgroundsDir, inPlaceBackgroundsDir);
        }

        /// <summary>
        /// Edits a copy of the default user hive in the scratchpad directory, loaded under
        /// HKEY_LOCAL_MACHINE as MirageDefaultUser. The using block keeps it loaded only while
        /// SetMirageDefaultWallpaperXpInLoadedHive runs.
        /// </summary>
        private void SetMirageDefaultWallpaperXp()
        {
            var beeKeeper = T.Self.CreateBeeKeeper();
            var hivePath = ScratchPadHive(beeKeeper.GetDefaultHivePath());

            using (var loadedHive = T.Self.CreateLoadedHive("MirageDefaultUser", hivePath))
            {
                SetMirageDefaultWallpaperXpInLoadedHive();
            }
        }

        /// <summary>
        /// Keeps only the file name and places it under the scratchpad path; for example, a path
        /// ending in \DEFAULT maps to &lt;scratchpad&gt;\DEFAULT.
        /// </summary>
        private string ScratchPadHive(string fullPath)
        {
            var fileName = PathUtils.FileName(fullPath);
            return PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath), fileName);
        }

        /// <summary>
        /// Works on the live .default hive under HKEY_USERS, using the backup value names that
        /// SetDefaultWallpaperPath and SetDefaultWallpaperStyle create. CopyStringValue skips a
        /// missing backup, which leaves Wallpaper or WallpaperStyle as it is.
        /// </summary>
        private void RestoreDefaultWallpaperXp()
        {
            using (var defaultDesktop = OpenDesktopKey(Win32Defs.HKEY_USERS, ".default"))
            {
                CopyStringValue(defaultDesktop, "WallpaperMirageBackup", "Wallpaper");
                defaultDesktop.DeleteValue("WallpaperMirageBackup");

                CopyStringValue(defaultDesktop, "WallpaperStyleMirageBackup", "WallpaperStyle");
                defaultDesktop.DeleteValue("WallpaperStyleMirageBackup");
            }
        }

        /// <summary>
        /// The path given to OpenDesktopKey is the name under which SetMirageDefaultWallpaperXp
        /// loaded the hive. Style "0" is written after the prior style is backed up.
        /// </summary>
        private void SetMirageDefaultWallpaperXpInLoadedHive()
        {
            using (var defaultDesktop = OpenDesktopKey(Win32Defs.HKEY_LOCAL_MACHINE, "MirageDefaultUser"))
            {
                SetDefaultWallpaperPath(defaultDesktop, mirageDefaultWallpaperPath);
                SetDefaultWallpaperStyle(defaultDesktop, "0");
            }
        }

        /// <summary>
        /// Leaves the destination untouched when the source value is absent. Otherwise it writes
        /// the source content, read through AsString, as a string value under the destination name,
        /// overwriting any value already there.
        /// </summary>
        private void CopyStringValue(INativeKey key, string srcValueName, string dstValueName)
        {
            var v = key.GetValue(srcValueName);
            if (v == null)
            {
                return;
            }

            logger.DebugFormat("CopyStringValue: copying string value {0} to {1}", srcValueName, dstValueName);
            key.SetValue(NativeRegistryValue.FromString(dstValueName, NativeRegistryValue.AsString(v)));
        }

        /// <summary>
        /// Joins a hive-relative prefix with Control Panel\Desktop; for example, HKEY_USERS with
        /// ".default" opens ".default\Control Panel\Desktop" for all access.
        /// </summary>
        private INativeKey OpenDesktopKey(IntPtr root, string defaultHiveKeyPath)
        {
            var desktopKeyPath = PathUtils.FullPath(defaultHiveKeyPath, @"Control Panel\Desktop");
            return T.Self.OpenNativeKey(root, desktopKeyPath, Win32Defs.RegSAM.AllAccess);
        }

        /// <summary>
        /// Backs up before overwriting; in the reverse order the backup would capture the new path
        /// instead of the original one.
        /// </summary>
        private void SetDefaultWallpaperPath(INativeKey desktopKey, string path)
        {
            CopyStringValue(desktopKey, "Wallpaper", "WallpaperMirageBackup");
            desktopKey.SetValue(NativeRegistryValue.FromString("Wallpaper", path));
        }

        private void SetDefaultWallpaperStyle(INativeKey desktopKey, string style)
        {
            CopyStringValue(desktopKey, "WallpaperStyle", "WallpaperStyleMirageBackup");
            desktopKey.SetValue(NativeRegistryValue.FromString("WallpaperStyle", style));
        }

        /// <summary>
        /// Unlike CopyStringValue, this always writes the destination, using defaultValue when the
        /// source is missing. Example: OEMBackground absent with default 0 writes a backup of 0,
        /// and RestoreOemBackgroundWin7 later sets OEMBackground to 0 from it.
        /// </summary>
        private void CopyDwordValueWithDefault(INativeKey key, string srcValueName, string dstValueName, uint defaultValue)
        {
            var dwordValue = defaultValue;
            var optionalValue = key.GetValue(srcValueName);
            if (optionalValue != null)
            {
                dwordValue = NativeRegistryValue.AsDword(optionalValue);
            }
            key.SetValue(NativeRegistryValue.FromDword(dstValueName, dwordValue));
        }

        /// <summary>
        /// Works on the merged hive. When the key cannot be opened, it logs and returns without
        /// setting the flag, and SetupWallpaper still schedules the folder swap afterwards.
        /// </summary>
        private void SetOemBackgroundWin7()
        {
            using (var backgroundKey = OpenOemBackgroundKey(loadedMergedSoftwareHive))
            {
                if (backgroundKey == null)
                {
                    logger.WarnFormat("SetOemBackgroundWin7: Couldn't open OEM background key");
                    return;
                }

                CopyDwordValueWithDefault(backgroundKey, "OEMBackground", "OEMBackgroundMirageBackup", 0);
                backgroundKey.SetValue(NativeRegistryValue.FromDword("OEMBackground", 1));
            }
        }

        /// <summary>
        /// Works on the live software hive. The backup value serves as the marker of an earlier
        /// change: when it is absent, neither the flag nor the folders are touched. Otherwise the
        /// flag is restored from the backup, the backup is deleted, and the folders are swapped
        /// back.
        /// </summary>
        private void RestoreOemBackgroundWin7()
        {
            using (var backgroundKey = OpenOemBackgroundKey("software"))
            {
                if (backgroundKey == null)
                {
                    logger.WarnFormat("RestoreOemBackgroundWin7: Couldn't open OEM background key");
                    return;
                }

                var backup = backgroundKey.GetValue("OEMBackgroundMirageBackup");
                if (backup == null)
                {
                    logger.DebugFormat("RestoreOemBackgroundWin7: no oem background backup value, doing nothing.");
                    return;
                }

                logger.DebugFormat("SwitchBackBackgroundDirs: restoring original OEM background settings");

                backgroundKey.SetValue(NativeRegistryValue.FromDword("OEMBackground", NativeRegistryValue.AsDword(backup)));
                backgroundKey.DeleteValue("OEMBackgroundMirageBackup");
                SwitchBackBackgroundDirs();
            }
        }

        /// <summary>
        /// Reverses SwitchBackgroundDirs immediately rather than after boot. The generated folder
        /// returns from the oobe location first, which vacates it for the backup. It relies on
        /// SetupPathsForLocal having filled the fields.
        /// </summary>
        private void SwitchBackBackgroundDirs()
        {
            logger.Debug("SwitchBackBackgroundDirs: Switching background dirs (in place)");
            var fileSystem = T.Self.GetWin32FileSystem();
            fileSystem.MoveFileSafe(inPlaceBackgroundsDir, mirageBackgroundsDir);
            fileSystem.MoveFileSafe(backupBackgroundsDir, inPlaceBackgroundsDir);
        }

        /// <summary>
        /// hivePath is "software" for the live system or the merged hive path for the future one;
        /// callers handle a null key.
        /// </summary>
        private INativeKey OpenOemBackgroundKey(string hivePath)
        {
            var keyPath = PathUtils.FullPath(hivePath, @"Microsoft\Windows\CurrentVersion\Authentication\LogonUI\Background");
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess);
        }
    }

    /// <summary>
    /// At pre-commit and user-data restore, removes AgentGUID from two key paths in the merged
    /// software hive, the second under Wow6432Node. Each delete is tried separately, and a failure
    /// is logged at debug level without stopping the commit.
    /// </summary>
    public class McAfeeShim : IOnPreCommit, IOnRestoreUserData
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(McAfeeShim));
        public void OnPreCommit(CommitParameters commitParameters)
        {
            DeleteMcAfeeGuidInFutureSoftwareHive(commitParameters);
        }

        public void OnRestoreUserData(CommitParameters commitParameters)
        {
            DeleteMcAfeeGuidInFutureSoftwareHive(commitParameters);
        }

        void DeleteMcAfeeGuidInFutureSoftwareHive(CommitParameters commitParameters)
        {
            SafeDeleteValue(commitParameters.LoadedMergedSoftwareHive, @"Network Associates\ePolicy Orchestrator\Agent", @"AgentGUID");
            SafeDeleteValue(commitParameters.LoadedMergedSoftwareHive, @"\Wow6432Node\Network Associates\ePolicy Orchestrator\Agent", @"AgentGUID");
        }

        void SafeDeleteValue(string hiveName, string keyPath, string valueName)
        {
            try
            {
                DeleteValue(hiveName, keyPath, valueName);
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed deleting McAfee AgentGUID registry value: {0}", e.Message);
            }
        }

        /// <summary>
        /// Joins the hive name and key path into one path under HKEY_LOCAL_MACHINE. A key that
        /// cannot be opened means there is nothing to delete. Exceptions from the delete propagate
        /// to SafeDeleteValue.
        /// </summary>
        public void DeleteValue(string hiveName, string keyPath, string valueName)
        {
            var path = PathUtils.FullPath(new[] { hiveName, keyPath });

            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.AllAccess))
            {
                if (key == null)
                {
                    return;
                }

                logger.DebugFormat("Deleting value: {0}\\{1}", path, valueName);
                key.DeleteValue(valueName);
            }
        }
    }


    /// <summary>
    /// On a reference machine running Vista or later, copies the system partition's boot folder and
    /// BCD onto the Windows volume when Windows is not on the system partition, then creates a
    /// local user. Initialize fills the fields that PrepareUpload and its helpers read, so it must
    /// run first.
    /// </summary>
    public class MigrationPrepShim : IOnPrepareUpload
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MigrationPrepShim));

        // Set by OnPrepareUpload
        string windowsVolumePath;
        string systemPartitionPath;
        string bootFolderName;
        PartitionStyle windowsPartitionStyle;
        IWin32FileSystem win32FileSystem;

        /// <summary>
        /// Non-reference machines and pre-Vista systems return before any field is set.
        /// </summary>
        public void OnPrepareUpload(bool isReferenceMachine)
        {
            logger.DebugFormat("MigrationPrepShim.OnPrepareUpload (Is Reference Machine: {0})", isReferenceMachine);
            if (!isReferenceMachine)
            {
                return;
            }

            if (!OsVersionUtils.IsVistaOrLaterAnyBitness(T.Self.GetOsVersion()))
            {
                logger.Info("Nothing to do on this OS version");
                return;
            }

            Initialize();
            PrepareUpload();
        }

        // public -- for testability
        public void Initialize()
        {
            // Order matters: GetWindowsPartitionStyle reads windowsVolumePath, and
            // GetBootFolderName reads the partition style through IsGpt. The GLOBALROOT prefix
            // lets the system partition's device path be used as a file path without a drive
            // letter.
            windowsVolumePath = T.Self.GetSystemVolume();
            windowsPartitionStyle = GetWindowsPartitionStyle();
            systemPartitionPath = PathUtils.FullPath(@"\\?\GLOBALROOT", T.Self.SeekSystemPartitionPath());
            win32FileSystem = T.Self.GetWin32FileSystem();
            bootFolderName = GetBootFolderName();
        }

        // public -- for testability
        public void PrepareUpload()
        {
            // Only MBR and GPT layouts are handled; any other style logs and stops.
            if (!IsMbr() && !IsGpt())
            {
                logger.Error("Unable to detect supported partition layout.");
                return;
            }

            // Detected by a Windows\System32 folder on the system partition; in that case nothing
            // is copied.
            if (IsWindowsOnSystemPartition())
            {
                logger.Error("Detected Windows on System partition, no need to prep for migration");
                return;
            }

            // The user is created only after the copy returns without an exception.
            CopyBootFileToWindowsPartition();
            CreateCaptiveUser();
        }

        private bool IsWindowsOnSystemPartition()
        {
            var systemPartitionWindowsDir = PathUtils.FullPath(systemPartitionPath, "Windows\\System32");
            return win32FileSystem.DirectoryExists(systemPartitionWindowsDir);
        }

        private static void CreateCaptiveUser()
        {
            logger.Info("Creating Captive User on local machine");
            T.Self.CreateLocalNormalUser("Mirage Migration");
            SaveCaptiveUserDetailsInMirageRegistry();
        }

        private static void SaveCaptiveUserDetailsInMirageRegistry()
        {
            using (var miragePservicesKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, @"Software\Ralsalia\Mirage Desktop Service", Win32Defs.RegSAM.AllAccess))
            {
                miragePservicesKey.SetValue(NativeRegistryValue.FromString("CaptiveUsername", "Mirage Migration"));
            }
        }

        /// <summary>
        /// When UnloadLiveBcd returns false, SaveLiveBcd writes the live store over the BCD inside
        /// the copied boot folder. It runs after the copy because the recursive copy would
        /// otherwise overwrite it. MBR systems also need bootmgr and BOOTSECT.BAK at the volume
        /// root; GPT systems run the GPT boot-file preservation step instead.
        /// </summary>
        private void CopyBootFileToWindowsPartition()
        {
            var bcdUtils = T.Self.GetBcdUtils();
            bool bcdUnloaded = bcdUtils.UnloadLiveBcd();

            CopyBootFiles();

            if (!bcdUnloaded)
            {
                SaveLiveBcd();
            }

            if (IsMbr())
            {
                CopySpecialMbrBootFiles();
            }
            else
            {
                T.Self.PreserveMcafeeGptBootFilesIfNeeded();
            }
        }

        private void SaveLiveBcd()
        {
            var unvolumizedBcdPath = GetUnvolumizedBcdPath();
            string bcdPath = PathUtils.FullPath(windowsVolumePath, unvolumizedBcdPath);
            logger.InfoFormat("Saving live BCD to '{0}'", bcdPath);
            T.Self.GetBcdUtils().SaveLiveBcd(bcdPath);
        }

        /// <summary>
        /// Relative to the Windows volume and inside the folder named by GetBootFolderName. For
        /// example, GPT gives &lt;volume&gt;\EFI\Microsoft\Boot\BCD, and MBR gives
        /// &lt;volume&gt;\Boot\BCD.
        /// </summary>
        private string GetUnvolumizedBcdPath()
        {
            if (IsGpt())
            {
                return "EFI\\Microsoft\\Boot\\BCD";
            }

            return "Boot\\BCD";
        }

        private void CopyBootFiles()
        {
            // For example, on MBR this copies <system partition>\Boot to <windows volume>\Boot.
            var bootDirectoryPath = PathUtils.FullPath(systemPartitionPath, bootFolderName);
            var panunaBootDirectoryPath = PathUtils.FullPath(windowsVolumePath, bootFolderName);
            logger.DebugFormat("Copying boot files from {0} to {1}", bootDirectoryPath, panunaBootDirectoryPath);
            T.Self.CloneDirectoryRecursively(bootDirectoryPath, panunaBootDirectoryPath);
        }

        /// <summary>
        /// A bootmgr copy failure propagates; BOOTSECT.BAK is optional, and a failure to copy it is
        /// only logged.
        /// </summary>
        private void CopySpecialMbrBootFiles()
        {
            CloneFile(systemPartitionPath, windowsVolumePath, "bootmgr");
            SafeCloneFile(systemPartitionPath, windowsVolumePath, "BOOTSECT.BAK");
        }

        private string GetBootFolderName()
        {
            if (IsGpt())
            {
                return "EFI";
            }

            return "Boot";
        }

        private bool IsGpt()
        {
            return windowsPartitionStyle == PartitionStyle.PARTITION_STYLE_GPT;
        }

        private bool IsMbr()
        {
            return windowsPartitionStyle == PartitionStyle.PARTITION_STYLE_MBR;
        }

        private PartitionStyle GetWindowsPartitionStyle()
        {
            // Takes the first character as the drive letter, so "C:\" gives 'c'.
            var windowsLetter = windowsVolumePath.ToLowerInvariant()[0];
            var diskNumber = T.Self.GetDiskNumber(windowsLetter);
            return T.Self.GetDiskPartitionStyle(diskNumber);
        }

        /// <summary>
        /// Copies with metadata to the same file name under dest.
        /// </summary>
        private void CloneFile(string source, string dest, string fileName)
        {
            var fromBmgrFile = PathUtils.FullPath(source, fileName);
            var toBmgrFile = PathUtils.FullPath(dest, fileName);
            win32FileSystem.CloneFileWithMeta(fromBmgrFile, toBmgrFile);
        }

        private void SafeCloneFile(string source, string dest, string fileName)
        {
            try
            {
                CloneFile(source, dest, fileName);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to copy file from {0} to {1}, error: {2}", source, dest, ex.Message);
            }
        }
    }

    /// <summary>
    /// Tests whether a target path is one of two launchers kept under the future system's
    /// Windows\Installer folder. The folder prefix is removed, and the rest is matched
    /// case-insensitively; the two patterns differ only in one fixed digit pair.
    /// </summary>
    public class OfficeProber
    {
        // Regex patterns with standard regex meta chars.
        private static readonly Regex outlook2007LauncherRegex = new Regex(@"\{..12....-....-....-....-......0FF1CE\}\\outicon\.exe", RegexOptions.IgnoreCase);
        private static readonly Regex outlook2010LauncherRegex = new Regex(@"\{..14....-....-....-....-......0FF1CE\}\\outicon\.exe", RegexOptions.IgnoreCase);

        public static bool IsOutlook2007Launcher(string targetPath)
        {
            return IsLauncherByRegex(targetPath, outlook2007LauncherRegex);
        }

        public static bool IsOutlook2010Launcher(string targetPath)
        {
            return IsLauncherByRegex(targetPath, outlook2010LauncherRegex);
        }

        /// <summary>
        /// A trailing backslash is appended so that only paths inside the folder pass, not a
        /// sibling such as Installer2. Example: with Windows dir C:\Windows and target
        /// C:\WINDOWS\Installer\{…}\outicon.exe, the prefix matches ignoring case, and
        /// "{…}\outicon.exe" goes to the regex.
        /// </summary>
        public static bool IsLauncherByRegex(string targetPath, Regex regex)
        {
            var installerDir = PathUtils.FullPath(T.Self.GetFutureSystem().WindowsDirectory, "Installer") + '\\';
            if (!targetPath.StartsWith(installerDir, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var subpath = targetPath.Substring(installerDir.Length);
            return regex.IsMatch(subpath);
        }
    }
}
