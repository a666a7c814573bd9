using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Environment=System.Environment;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
	/// <summary>
	/// Maps each SpecialPath to a concrete path. Most data paths are dataDir plus a name joined by
	/// plain concatenation, which relies on dataDir ending in a backslash.
	/// </summary>
	public class PathLore : IPathLore
    {
        public const String DataDirSuffix = "Ralsalia Volume Information";
        public const String PvdInfoFileName = "PvdInfo.xml";
        public const String PvdManifestFileName = "PvdManifest.bin";
        public const String PolicyFileName = "Policy.xml";
        public const String HintsFileName = "Hints.bin";
        public const String HintsBackupFileName = "Hints.bin.bak";
        public const String PivotHintsFileName = "PivotHints.bin";
        public const String MirageNativeLog = "MirageNative.log";
        public const String BiInfoFileName = "BiInfo.xml";
        public const String ScratchpadPathSuffix = "Scratchpad\\";
        public const String DriverLibraryDirName = "WDL";
        public const String TempMachineStreamingManifestFileName = "TempMachineManifest.bin";
        public const String TempProfileStreamingManifestFileName = "TempProfileManifest.bin";
        public const String TempImageStreamingManifestFileName = "TempImageManifest.bin";
        public const String TempArchiveStreamingManifestFileName = "TempArchiveManifest.bin";
        public const String StreamingManifestFileName = "StreamingManifest.bin";
        public const String CertificateBundleFileName = "CertificateBundle.xml";
        public const String OfflineFileMapFileName = "OfflineFileMap.bin";

        public const String ManifestCachePathSuffix = "ManifestCache";
        public const String ImageCachePathSuffix = "ImageCache";
        public const String NewImageCachePathSuffix = "NewImageCache";
        public const String OldImageCachePathSuffix = "OldImageCache";
        public const String PivotFile = "PivotBoot.bin";
        public const String PivotExeFileName = "pivot.exe";

        public const String LogBookPathSuffix = "LogBook";
        public const String CurrentPathSuffix = "Current";

        public const String LocalManifestFileName = "LocalManifest.bin";
        public const String HardLinkStewardFileName = "HardLinkStore.xml";
        public const String UserProfilesFileName = "UserProfiles.xml";

        public const String PreLayerRecordingDirName = "PreLayerRecording";
        public const String PostLayerRecordingDirName = "PostLayerRecording";
        public const String DeltaLayerRecordingDirName = "DeltaLayerRecording";
        public const String FusionDatabaseDirName = "FusionDatabase";
        public const String DriverBundleDirName = "DriverBundle";
        public const String MshelpDatabaseDirName = "MshelpDatabase";
        public const String OfficeLicensesDirName = "OfficeLicenses";
        public const String AgentWorkDirSuffix = "AgentWorkDir\\";
        public const String MiniDumpSuffix = "MirageMiniDump";
        public const String LocalPstSignaturesFileName = "LocalPstSignatures.xml";
        public const String LastUploadPstSignaturesFileName = "LastUploadPstSignatures.xml";

        public const string EvictedDirectoriesSuffix = "EvictedDirectories";
        public const string StagingAreaDir = "StagingArea";
        public const string FileRestoreAreaDir = "FileRestoreArea";
        public const string StreamingAreaDir = "StreamingArea";
        /// <summary>
        /// The area suffixes end in a backslash so file names can be appended directly, for example
        /// StagingArea\ followed by StreamingManifest.bin.
        /// </summary>
        public const string StagingAreaPathSuffix = StagingAreaDir + "\\";
        public const string StreamingAreaPathSuffix = StreamingAreaDir + "\\"; 
        public const string FileRestoreAreaPathSuffix = FileRestoreAreaDir + "\\";
        /// <summary>
        /// Relative to the data dir, this gives StagingArea\CVD\.
        /// </summary>
        public const string CvdStagingAreaPath = StagingAreaPathSuffix + "CVD\\";
        public const string EphemeralPathSuffix = "Ephemeral";

        public const string UnsentEventsDirName = "UnsentEvents";

		public const string EphemeralHivesDirName = "EphemeralHives";

        public const string CurrentUploadManifestFileName = "CurrentUploadManifest.bin";
        public const string CurrentNextServerManifestFileName = "CurrentNextServerManifest.bin";

        public const string TempPstMapFileName = "TempPstMap.bin";

        public const string PreserveNetworkConfigFileName = "PreserveNetworkConfig.xml";
        public const string PreserveNetworkConfigDir = "PreserveNetworkConfig";

		private String systemDir;
        private String windowsDir;
        private String dataDir;
        private char winPeRootVolumeLetter;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(PathLore));

        /// <summary>
        /// Order matters here. systemDir must be set before CreateDataDir, and windowsDir is
        /// derived from systemDir.
        /// </summary>
        public PathLore()
        {
            systemDir = GetPath(SpecialPath.SYSTEM);
            windowsDir = GetPath(SpecialPath.WINDOWS);
            winPeRootVolumeLetter = PathUtils.PathVolumeLetter(GetPath(SpecialPath.WINPE_ROOT));
            CreateDataDir();
        }

        private void CreateDataDir()
        {
            // The data dir is created on the same volume as the system folder.
            char systemDisk = PathUtils.PathVolumeLetter(systemDir);
            dataDir = Self.CreateDataDirRoot(systemDisk);
        }

        public string GetPath(SpecialPath path)
        {
            switch (path)
            {
                case SpecialPath.MIRAGE_DATA:
                    return dataDir;
                case SpecialPath.MIRAGE_DATA_ALTERNATE_VOLUME:
                    // Gives the same data dir path on the WinPE root volume. For example, C:\X\
                    // becomes D:\X\ when the WinPE letter is D.
                    return PathUtils.ChangeVolumeLetter(dataDir, winPeRootVolumeLetter);
                case SpecialPath.SYSTEM:
                    // A trailing backslash is appended, and BuildWindowsDir and the pivot paths
                    // rely on it.
                    return Self.GetFolderPath(Environment.SpecialFolder.System) + "\\";
                case SpecialPath.WINPE_ROOT:
                    return Self.GetNonAlloyedFolderPath(Environment.SpecialFolder.System) + "\\";
                case SpecialPath.WINDOWS:
                    return BuildWindowsDir(systemDir);
                case SpecialPath.WINPE_WINDOWS:
                    return BuildWindowsDir(GetPath(SpecialPath.WINPE_ROOT));
                case SpecialPath.LOGICAL_WINDOWS:
                    // Inserts a ? after the volume, so C:\Windows\ becomes C:\?Windows\.
                    return GetPath(SpecialPath.WINDOWS).Replace(":\\", @":\?");
                case SpecialPath.MIRAGE_PROGRAM:
                    return PathUtils.DirName(Win32Real.MyExecutablePath());
                case SpecialPath.WINPE_MIRAGE:
                    return PathUtils.ChangeVolumeLetter(GetPath(SpecialPath.MIRAGE_PROGRAM), winPeRootVolumeLetter);
                case SpecialPath.SYSTEM_TEMP:
                    return Self.GetSystemTempPath();
                case SpecialPath.VOLUME_POLICY:
                    return dataDir + PolicyFileName;
                case SpecialPath.STREAMING_AREA:
                    return dataDir + StreamingAreaPathSuffix;
                case SpecialPath.STAGING_AREA:
                    return dataDir + StagingAreaPathSuffix;
                case SpecialPath.SCRATCHPAD:
                    return ScratchpadPath();
                case SpecialPath.SCRATCHPAD_TEMP:
                    return dataDir + ScratchpadPathSuffix;
                case SpecialPath.FILE_RESTORE_AREA:
                    return dataDir + FileRestoreAreaPathSuffix;
                case SpecialPath.FUTURE_WDL_PATH:
                    return PathUtils.FullPath(Self.GetFutureSystem().WindowsDirectory, DriverLibraryDirName);
                case SpecialPath.WDL_PATH:
                    return PathUtils.FullPath(windowsDir, DriverLibraryDirName);
                case SpecialPath.MIRAGE_DATA_MANIFEST_FILE:
                    return dataDir + PvdInfoFileName;
                case SpecialPath.STREAMING_VOLUME_MANIFEST:
                    return dataDir + PvdManifestFileName;
                case SpecialPath.STREAMING_MANIFEST:
                    return dataDir + StreamingManifestFileName;
                case SpecialPath.STAGING_STREAMING_MANIFEST:
                    return GetPath(SpecialPath.STAGING_AREA) + StreamingManifestFileName;
                case SpecialPath.CERTIFICATE_BUNDLE_FILE:
                    return dataDir + CertificateBundleFileName;
                case SpecialPath.STAGING_CERTIFICATE_BUNDLE_FILE:
                    return GetPath(SpecialPath.STAGING_AREA) + CertificateBundleFileName;
                case SpecialPath.OFFLINE_FILE_MAP_PATH:
                    return dataDir + OfflineFileMapFileName;
                case SpecialPath.OFFLINE_FILE_MAP_TEMP_PATH:
                    // The temp map sits beside the final map, with .tmp appended to
                    // OfflineFileMap.bin.
                    return dataDir + OfflineFileMapFileName + ".tmp";
                case SpecialPath.STAGING_STREAMING_MANIFEST_FILE:
                    return GetPath(SpecialPath.STAGING_AREA) + PvdManifestFileName;

                case SpecialPath.TEMP_MACHINE_STREAMING_MANIFEST:
                    return dataDir + TempMachineStreamingManifestFileName;
                case SpecialPath.TEMP_PROFILE_STREAMING_MANIFEST:
                    return dataDir + TempProfileStreamingManifestFileName;
                case SpecialPath.TEMP_IMAGE_STREAMING_MANIFEST:
                    return dataDir + TempImageStreamingManifestFileName;
                case SpecialPath.TEMP_ARCHIVE_STREAMING_MANIFEST:
                    return dataDir + TempArchiveStreamingManifestFileName;

                case SpecialPath.OFFLINE_HINTS:
                    return dataDir + HintsFileName;
                case SpecialPath.OFFLINE_HINTS_BACKUP:
                    return dataDir + HintsBackupFileName;
                case SpecialPath.PIVOT_HINTS:
                    return PivotHintsPath();
                case SpecialPath.PIVOT_PRE_BOOT_HINTS:
                    return BuildPivotPreBootHintsPath(systemDir);
                case SpecialPath.WINPE_PIVOT_PRE_BOOT_HINTS:
                    return BuildPivotPreBootHintsPath(GetPath(SpecialPath.WINPE_ROOT));

                case SpecialPath.PIVOT_FILE:
                    // This is the .tmp name inside the data dir, whereas PIVOT_PATH is the file in
                    // the system folder.
                    return dataDir + PivotFile + ".tmp";

                case SpecialPath.PIVOT_PATH:
                    return BuildPivotFilePath(systemDir);
                
                case SpecialPath.MIRAGE_LOG_PATH:
                    return BuildMirageNativeLogPath(windowsDir);
                case SpecialPath.WINPE_MIRAGE_LOG_PATH:
                    return BuildMirageNativeLogPath(GetPath(SpecialPath.WINPE_WINDOWS));
                case SpecialPath.WINPE_PIVOT_PATH:
                    return BuildPivotFilePath(GetPath(SpecialPath.WINPE_ROOT));
                case SpecialPath.PIVOT_EXE_PATH:
                    return systemDir + PivotExeFileName;

                case SpecialPath.MANIFEST_CACHE_PATH:
                    return dataDir + ManifestCachePathSuffix;
                case SpecialPath.IMAGE_CACHE_PATH:
                    return dataDir + ImageCachePathSuffix;
                case SpecialPath.OLD_IMAGE_CACHE_PATH:
                    return dataDir + OldImageCachePathSuffix;
                case SpecialPath.NEW_IMAGE_CACHE_PATH:
                    return dataDir + NewImageCachePathSuffix;
                case SpecialPath.STAGE_MANIFEST_FILE:
                    return GetPath(SpecialPath.STAGING_AREA) + PvdInfoFileName;

                case SpecialPath.LOGBOOK_PATH:
                    return PathUtils.FullPath(dataDir, LogBookPathSuffix);
                case SpecialPath.LOGBOOK_CURRENT_PATH:
                    return PathUtils.FullPath(
                        GetPath(SpecialPath.LOGBOOK_PATH), CurrentPathSuffix);

                case SpecialPath.LOCAL_MANIFEST_FILE:
					return dataDir + LocalManifestFileName;
				case SpecialPath.STAGE_LOCAL_MANIFEST_FILE:
                    return GetPath(SpecialPath.STAGING_AREA) + LocalManifestFileName;

                case SpecialPath.AGENT_WORKDIR:
                    return dataDir + AgentWorkDirSuffix;

                case SpecialPath.MIRAGE_MINI_DUMP:
                    return dataDir + MiniDumpSuffix;
                case SpecialPath.HARDLINK_STORE_FILE:
                    return dataDir + HardLinkStewardFileName;
                case SpecialPath.SETUP_API_LOG:
                    return SetupApiLogPath();
                case SpecialPath.LOCAL_PST_SIGNATURES:
                    return dataDir + LocalPstSignaturesFileName;
                case SpecialPath.LAST_UPLOAD_PST_SIGNATURES:
                    return dataDir + LastUploadPstSignaturesFileName;
                case SpecialPath.STAGING_BI_INFO:
                    return GetPath(SpecialPath.STAGING_AREA) + BiInfoFileName;
                case SpecialPath.MIRAGE_BI_INFO:
                    return dataDir + BiInfoFileName;
                case SpecialPath.FUSION_DATABASE:
                    return dataDir + FusionDatabaseDirName;
                case SpecialPath.DRIVER_BUNDLE:
                    return dataDir + DriverBundleDirName;
                case SpecialPath.MSHELP_DATABASE:
                    return dataDir + MshelpDatabaseDirName;
                case SpecialPath.PRESERVE_NETWORK_CONFIG_DIR:
                    return dataDir + PreserveNetworkConfigDir;
                case SpecialPath.PRESERVE_NETWORK_CONFIG_FILE:
                    return PathUtils.FullPath(GetPath(SpecialPath.PRESERVE_NETWORK_CONFIG_DIR), PreserveNetworkConfigFileName);
                case SpecialPath.RECOVERY_PRESERVE_NETWORK_CONFIG_FILE:
                    return dataDir + PreserveNetworkConfigFileName;
                case SpecialPath.OFFICE_LICENSES:
                    return dataDir + OfficeLicensesDirName;
                case SpecialPath.USER_PROFILES_FILE:
                    return dataDir + UserProfilesFileName;
                case SpecialPath.EVICTION_DIRS:
                    return dataDir + EvictedDirectoriesSuffix;
                case SpecialPath.EPHEMERAL:
                    return dataDir + EphemeralPathSuffix;

                case SpecialPath.PRELAYER_DIRS:
                    return PathUtils.FullPath(dataDir, PreLayerRecordingDirName);
                case SpecialPath.POSTLAYER_DIRS:
                    return PathUtils.FullPath(dataDir, PostLayerRecordingDirName);
                case SpecialPath.DELTALAYER_DIRS:
                    return PathUtils.FullPath(dataDir, DeltaLayerRecordingDirName);
                case SpecialPath.UNSENT_EVENTS:
                    return PathUtils.FullPath(dataDir, UnsentEventsDirName);
				case SpecialPath.EPHEMERAL_HIVES:
					return PathUtils.FullPath(dataDir, EphemeralHivesDirName);
                case SpecialPath.CURRENT_UPLOAD_MANIFEST:
                    return PathUtils.FullPath(dataDir, CurrentUploadManifestFileName);
                case SpecialPath.CURRENT_NEXT_SERVER_MANIFEST:
                    return PathUtils.FullPath(dataDir, CurrentNextServerManifestFileName);
                case SpecialPath.TEMP_PST_MAP:
                    return PathUtils.FullPath(dataDir, TempPstMapFileName);

                // Any unlisted value throws, so each new SpecialPath needs a case here.
                default:
                    throw new NotImplementedException();
            }
        }

        public string ImageCachePath(ImageIdentifier identifier)
        {
            return PathUtils.FullPath(GetPath(SpecialPath.IMAGE_CACHE_PATH), identifier.AsPath());
        }

        public string NewImageCachePath(ImageIdentifier identifier)
        {
            return PathUtils.FullPath(GetPath(SpecialPath.NEW_IMAGE_CACHE_PATH), identifier.AsPath());
        }

        /// <summary>
        /// Built from the volume letter of the given path, not from dataDir. A path on D: gives
        /// D:\Ralsalia Volume Information\EvictedDirectories.
        /// </summary>
        public string EvictionDirForPath(string path)
        {
            return String.Format(@"{0}:\{1}\{2}",
                                 PathUtils.PathVolumeLetter(path),
                                 DataDirSuffix,
                                 EvictedDirectoriesSuffix);
        }

        public string EphemeralPath(string fileName)
        {
            return PathUtils.FullPath(GetPath(SpecialPath.EPHEMERAL), fileName);
        }

        /// <summary>
        /// Strips the last nine characters, the length of "system32\", without checking them. The
        /// input must end with that suffix, so C:\Windows\system32\ gives C:\Windows\.
        /// </summary>
        private String BuildWindowsDir(string currSystemDir)
        {
            return currSystemDir.Remove(currSystemDir.Length - "system32\\".Length);
        }

        /// <summary>
        /// Puts the future system's config folder, without its volume, under the scratchpad and
        /// adds a trailing backslash.
        /// </summary>
        private string ScratchpadPath()
        {
            return PathUtils.FullPath(dataDir, ScratchpadPathSuffix,
                                           PathUtils.UnvolumizedPath(Self.GetFutureSystem().SystemDirectory),
                                           "config")
                   + "\\";
        }

        /// <summary>
        /// Any exception while reading the volatile setting falls back to the current system
        /// folder.
        /// </summary>
        private string PivotHintsPath()
        {
            try
            {
                IVolatileConfiguration vol = Self.GetVolatileConfiguration();
                string systemFolder = vol.GetStringValue("OldSystemFolder");
                return PathUtils.FullPath(systemFolder, PivotHintsFileName);
            }
            catch (Exception e)
            {
                logger.DebugFormat("PivotHintsPath : Couldn't read OldSystemFolder from config - {0}", e.Message);
                return this.systemDir + PivotHintsFileName;
            }
        }

        private string BuildPivotPreBootHintsPath(string systemDirPath)
        {
            return systemDirPath + PivotHintsFileName;
        }

        private string BuildPivotFilePath(string systemDirPath)
        {
            return systemDirPath + PivotFile;
        }

        private string BuildMirageNativeLogPath(string windowsDirPath)
        {
            return windowsDirPath + MirageNativeLog;
        }

        private string SetupApiLogPath()
        {
            string windowsPath = GetPath(SpecialPath.WINDOWS);
            string setupApiLog = IsXp() ? "setupapi.log" : @"inf\setupapi.dev.log";
            return PathUtils.FullPath(windowsPath, setupApiLog);
        }

        /// <summary>
        /// Only major version 5 counts here, while OfflineDelivery also treats lower versions as
        /// XP.
        /// </summary>
        private static bool IsXp()
        {
            return Self.GetOsVersion().Version.Major == 5;
        }
    }
}
