/*
 * Resolves each SpecialPath value to a concrete path, mostly inside a per-machine data directory
 * whose root is created from the system disk's volume letter. The constructor caches the system
 * directory, the Windows directory derived from it and the volume letter of the
 * NonAlloyedSystemDir path, then creates the data directory root. GetPath reads these cached
 * fields, and some cases call GetPath again for their base folder. The NonAlloyed variants keep
 * the same layout but swap in the cached volume letter. The public helpers build paths that need
 * extra input: an image identifier, a file name or another path's volume.
 */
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
	public class PathLore : IPathLore
    {
        /// <summary>
        /// Folder name that EvictionDirForPath places at the root of any volume.
        /// </summary>
        public const String DataDirSuffix = "Ralsalia Volume Information";
        public const String PvdInfoFileName = "PvdInfo.xml";
        public const String PvdManifestFileName = "PvdManifest.bin";
        public const String PolicyFileName = "Policy.xml";
        public const String HintsFileName = "Hints.bin";
        public const String HintsBackupFileName = "Hints.bin.bak";
        public const String PivotHintsFileName = "PivotHints.bin";
        public const String MirageNativeLog = "MirageNative.log";
        public const String BiInfoFileName = "BiInfo.xml";
        /// <summary>
        /// Ends in its own backslash, so dataDir plus this forms the scratchpad root, and
        /// ScratchPad_IrreplacableDestinations can append Irreplaceable directly.
        /// </summary>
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
        /// The area suffixes end in a backslash so file names can be appended by concatenation, as
        /// in StagingAreaPath plus StreamingManifestFileName; CvdStagingAreaPath comes out as
        /// StagingArea\CVD\.
        /// </summary>
        public const string StagingAreaPathSuffix = StagingAreaDir + "\\";
        /// <summary>
        /// OfflineDelivery builds its streaming-area path translator from this suffix and its
        /// staging translator from CvdStagingAreaPath.
        /// </summary>
        public const string StreamingAreaPathSuffix = StreamingAreaDir + "\\"; 
        public const string FileRestoreAreaPathSuffix = FileRestoreAreaDir + "\\";
        public const string CvdStagingAreaPath = StagingAreaPathSuffix + "CVD\\";
        public const string EphemeralPathSuffix = "Ephemeral";

        public const string UnsentEventsDirName = "UnsentEvents";

		public const string EphemeralHivesDirName = "EphemeralHives";

        public const string CurrentUploadManifestFileName = "CurrentUploadManifest.bin";
        public const string CurrentNextServerManifestFileName = "CurrentNextServerManifest.bin";

        public const string TempPstMapFileName = "TempPstMap.bin";

        public const string PreserveNetworkConfigFileName = "PreserveNetworkConfig.xml";
        public const string PreserveNetworkConfigDir = "PreserveNetworkConfig";

		/// <summary>
		/// Set once by the constructor and never refreshed; many GetPath cases read these fields
		/// instead of looking the folders up again.
		/// </summary>
		private String systemDir;
        private String windowsDir;
        private String dataDir;
        /// <summary>
        /// Volume letter of the NonAlloyedSystemDir path; the NonAlloyed data and program cases
        /// swap it into their paths.
        /// </summary>
        private char winPeRootVolumeLetter;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(PathLore));

        /// <summary>
        /// Order matters: the WindowsDir case reads the systemDir field, so systemDir must be
        /// assigned first, and CreateDataDir reads systemDir as well.
        /// </summary>
        public PathLore()
        {
            systemDir = GetPath(SpecialPath.SystemDir);
            windowsDir = GetPath(SpecialPath.WindowsDir);
            winPeRootVolumeLetter = PathUtils.PathVolumeLetter(GetPath(SpecialPath.NonAlloyedSystemDir));
            CreateDataDir();
        }

        /// <summary>
        /// Every dataDir-based path therefore lives on the volume of the system directory.
        /// </summary>
        private void CreateDataDir()
        {
            char systemDisk = PathUtils.PathVolumeLetter(systemDir);
            dataDir = Self.CreateDataDirRoot(systemDisk);
        }

        /// <summary>
        /// Most cases join dataDir and a fixed name by plain concatenation, so the result keeps
        /// whatever trailing form dataDir has; the cases using PathUtils.FullPath join through that
        /// helper instead.
        /// </summary>
        public string GetPath(SpecialPath path)
        {
            switch (path)
            {
                case SpecialPath.DataDir:
                    return dataDir;
                case SpecialPath.NonAlloyedDataDir:
                    // The data directory with its volume letter replaced, so with dataDir on C:
                    // and a cached letter X the same folder is named on X:.
                    return PathUtils.ChangeVolumeLetter(dataDir, winPeRootVolumeLetter);
                case SpecialPath.SystemDir:
                    // Looked up again on every call, unlike the cached systemDir field; a
                    // backslash is appended so file names can be concatenated directly.
                    return Self.GetFolderPath(Environment.SpecialFolder.System) + "\\";
                case SpecialPath.NonAlloyedSystemDir:
                    return Self.GetNonAlloyedFolderPath(Environment.SpecialFolder.System) + "\\";
                case SpecialPath.WindowsDir:
                    // Built from the cached systemDir, not from a fresh lookup.
                    return BuildWindowsDir(systemDir);
                case SpecialPath.NonAlloyedWindowsDir:
                    return BuildWindowsDir(GetPath(SpecialPath.NonAlloyedSystemDir));
                case SpecialPath.WindowsDirForWin8Components:
                    // Replaces each :\ with :\? in the Windows directory, so C:\Windows\ becomes
                    // C:\?Windows\.
                    return GetPath(SpecialPath.WindowsDir).Replace(":\\", @":\?");
                case SpecialPath.ProgramDir:
                    // Folder that holds the running executable, from Win32Real.MyExecutablePath.
                    return PathUtils.DirName(Win32Real.MyExecutablePath());
                case SpecialPath.NonAlloyedProgramDir:
                    // The program folder moved onto the cached volume letter.
                    return PathUtils.ChangeVolumeLetter(GetPath(SpecialPath.ProgramDir), winPeRootVolumeLetter);
                case SpecialPath.TempDir:
                    return Self.GetSystemTempPath();
                case SpecialPath.PolicyPath:
                    return dataDir + PolicyFileName;
                case SpecialPath.StreamingAreaPath:
                    return dataDir + StreamingAreaPathSuffix;
                case SpecialPath.StagingAreaPath:
                    return dataDir + StagingAreaPathSuffix;
                case SpecialPath.ScratchpadPath:
                    return ScratchpadPath();
                case SpecialPath.ScratchpadRoot:
                    return dataDir + ScratchpadPathSuffix;
                case SpecialPath.FileRestoreAreaPath:
                    return dataDir + FileRestoreAreaPathSuffix;
                case SpecialPath.FutureDriverLibraryPath:
                    // Uses the future system's Windows directory, while LocalDriverLibraryPath
                    // below uses the cached current one.
                    return PathUtils.FullPath(Self.GetFutureSystem().WindowsDirectory, DriverLibraryDirName);
                case SpecialPath.LocalDriverLibraryPath:
                    return PathUtils.FullPath(windowsDir, DriverLibraryDirName);
                case SpecialPath.PvdInfoPath:
                    return dataDir + PvdInfoFileName;
                case SpecialPath.PvdManifestPath:
                    return dataDir + PvdManifestFileName;
                case SpecialPath.StreamingManifestPath:
                    return dataDir + StreamingManifestFileName;
                case SpecialPath.TempStreamingManifestPath:
                    // Staged copies keep the final file name inside StagingArea\, so
                    // StreamingManifestPath and TempStreamingManifestPath differ only in folder.
                    return GetPath(SpecialPath.StagingAreaPath) + StreamingManifestFileName;
                case SpecialPath.CertificateBundlePath:
                    return dataDir + CertificateBundleFileName;
                case SpecialPath.TempCertificateBundlePath:
                    return GetPath(SpecialPath.StagingAreaPath) + CertificateBundleFileName;
                case SpecialPath.OfflineFileMapPath:
                    return dataDir + OfflineFileMapFileName;
                case SpecialPath.TempOfflineFileMapPath:
                    // Same folder and name as OfflineFileMapPath with .tmp appended;
                    // OfflineFileMap writes to this one and reads the other.
                    return dataDir + OfflineFileMapFileName + ".tmp";
                case SpecialPath.TempMachineManifestPath:
                    return GetPath(SpecialPath.StagingAreaPath) + PvdManifestFileName;

                case SpecialPath.TempMachineStreamingManifestPath:
                    return dataDir + TempMachineStreamingManifestFileName;
                case SpecialPath.TempProfileStreamingManifestPath:
                    return dataDir + TempProfileStreamingManifestFileName;
                case SpecialPath.TempImageStreamingManifestPath:
                    return dataDir + TempImageStreamingManifestFileName;
                case SpecialPath.TempArchiveStreamingManifestPath:
                    return dataDir + TempArchiveStreamingManifestFileName;

                case SpecialPath.HintsPath:
                    return dataDir + HintsFileName;
                case SpecialPath.HintsBackupPath:
                    return dataDir + HintsBackupFileName;
                case SpecialPath.PivotHintsPath:
                    // Comes from the volatile configuration when it can be read; PivotHintsPath
                    // falls back to the system directory otherwise.
                    return PivotHintsPath();
                case SpecialPath.PivotPreBootHintsPath:
                    return BuildPivotPreBootHintsPath(systemDir);
                case SpecialPath.NonAlloyedPivotPreBootHintsPath:
                    return BuildPivotPreBootHintsPath(GetPath(SpecialPath.NonAlloyedSystemDir));

                case SpecialPath.PivotTempFilePath:
                    // The pivot file staged in dataDir with .tmp appended, while PivotFilePath
                    // places it in the system directory.
                    return dataDir + PivotFile + ".tmp";

                case SpecialPath.PivotFilePath:
                    return BuildPivotFilePath(systemDir);
                
                case SpecialPath.MirageNativeLogPath:
                    // The Windows directory from BuildWindowsDir ends in a backslash, so the log
                    // name is concatenated directly.
                    return BuildMirageNativeLogPath(windowsDir);
                case SpecialPath.NonAlloyedMirageNativeLogPath:
                    return BuildMirageNativeLogPath(GetPath(SpecialPath.NonAlloyedWindowsDir));
                case SpecialPath.NonAlloyedPivotFilePath:
                    return BuildPivotFilePath(GetPath(SpecialPath.NonAlloyedSystemDir));
                case SpecialPath.PivotExeFilePath:
                    return systemDir + PivotExeFileName;

                case SpecialPath.ManifestCachePath:
                    return dataDir + ManifestCachePathSuffix;
                case SpecialPath.ImageCachePath:
                    return dataDir + ImageCachePathSuffix;
                case SpecialPath.OldImageCachePath:
                    return dataDir + OldImageCachePathSuffix;
                case SpecialPath.NewImageCachePath:
                    return dataDir + NewImageCachePathSuffix;
                case SpecialPath.TempPvdInfoPath:
                    return GetPath(SpecialPath.StagingAreaPath) + PvdInfoFileName;

                case SpecialPath.LogBookPath:
                    return PathUtils.FullPath(dataDir, LogBookPathSuffix);
                case SpecialPath.CurrentLogBookPath:
                    // Nested one level under LogBookPath, as dataDir joined with LogBook and then
                    // Current.
                    return PathUtils.FullPath(
                        GetPath(SpecialPath.LogBookPath), CurrentPathSuffix);

                case SpecialPath.LocalManifestPath:
					return dataDir + LocalManifestFileName;
				case SpecialPath.TempLocalManifestPath:
                    return GetPath(SpecialPath.StagingAreaPath) + LocalManifestFileName;

                case SpecialPath.AgentWorkDir:
                    return dataDir + AgentWorkDirSuffix;

                case SpecialPath.MiniDumpPath:
                    return dataDir + MiniDumpSuffix;
                case SpecialPath.HardLinkStewardPath:
                    return dataDir + HardLinkStewardFileName;
                case SpecialPath.SetupApiLogPath:
                    return SetupApiLogPath();
                case SpecialPath.LocalPstSignaturesPath:
                    return dataDir + LocalPstSignaturesFileName;
                case SpecialPath.LastUploadPstSignaturesPath:
                    return dataDir + LastUploadPstSignaturesFileName;
                case SpecialPath.TempBiInfoPath:
                    return GetPath(SpecialPath.StagingAreaPath) + BiInfoFileName;
                case SpecialPath.BiInfoPath:
                    return dataDir + BiInfoFileName;
                case SpecialPath.FusionDatabaseDir:
                    return dataDir + FusionDatabaseDirName;
                case SpecialPath.DriverBundleDir:
                    return dataDir + DriverBundleDirName;
                case SpecialPath.MshelpDatabaseDir:
                    return dataDir + MshelpDatabaseDirName;
                case SpecialPath.PreserveNetworkConfigPath:
                    return dataDir + PreserveNetworkConfigDir;
                case SpecialPath.PreserveNetworkConfigOnPreCommitPath:
                    return PathUtils.FullPath(GetPath(SpecialPath.PreserveNetworkConfigPath), PreserveNetworkConfigFileName);
                case SpecialPath.PreserveNetworkConfigOnStartUpPath:
                    return dataDir + PreserveNetworkConfigFileName;
                case SpecialPath.OfficeLicensesDir:
                    return dataDir + OfficeLicensesDirName;
                case SpecialPath.UserProfilesPath:
                    return dataDir + UserProfilesFileName;
                case SpecialPath.EvictionDir:
                    return dataDir + EvictedDirectoriesSuffix;
                case SpecialPath.EphemeralPath:
                    return dataDir + EphemeralPathSuffix;

                case SpecialPath.PreLayerRecordingPath:
                    return PathUtils.FullPath(dataDir, PreLayerRecordingDirName);
                case SpecialPath.PostLayerRecordingPath:
                    return PathUtils.FullPath(dataDir, PostLayerRecordingDirName);
                case SpecialPath.DeltaLayerRecordingPath:
                    return PathUtils.FullPath(dataDir, DeltaLayerRecordingDirName);
                case SpecialPath.UnsentEventsPath:
                    return PathUtils.FullPath(dataDir, UnsentEventsDirName);
				case SpecialPath.EphemeralHivesPath:
					return PathUtils.FullPath(dataDir, EphemeralHivesDirName);
                case SpecialPath.CurrentUploadManifestPath:
                    return PathUtils.FullPath(dataDir, CurrentUploadManifestFileName);
                case SpecialPath.CurrentNextServerManifestPath:
                    return PathUtils.FullPath(dataDir, CurrentNextServerManifestFileName);
                case SpecialPath.TempPstMapPath:
                    return PathUtils.FullPath(dataDir, TempPstMapFileName);
                // The scratchpad root plus Irreplaceable, concatenated without a separator of its
                // own because ScratchpadPathSuffix already ends in one.
                case SpecialPath.ScratchPad_IrreplacableDestinations:
                    return dataDir + ScratchpadPathSuffix + "Irreplaceable";
                // The enum member's own name is the file or folder name, so renaming one of these
                // members also moves its path; SpecialPath.QaReports resolves to dataDir joined
                // with QaReports.
                case SpecialPath.QaReports:
                case SpecialPath.OfficeUpgradeCounter:
                case SpecialPath.OfficeRearmToken:
                case SpecialPath.MirageLogDir:
                case SpecialPath.MirageLogDeleted:
                case SpecialPath.MachineData:
                case SpecialPath.CocatoFileCapture:
                case SpecialPath.CocatoRegistryCapture:
                case SpecialPath.StreamCancelFlag:
                case SpecialPath.PendingStreamingPath:
                case SpecialPath.PstDataFile:
                case SpecialPath.PstDataIndex:
                    // Each of these is a file or folder of the same name in the data dir.
                    return PathUtils.FullPath(dataDir, path.ToString());

                default:
                    // Any SpecialPath value without a case above ends here, so a new enum member
                    // needs its own case.
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The identifier's AsPath result is joined under the ImageCache folder; NewImageCachePath
        /// does the same under NewImageCache.
        /// </summary>
        public string ImageCachePath(ImageIdentifier identifier)
        {
            return PathUtils.FullPath(GetPath(SpecialPath.ImageCachePath), identifier.AsPath());
        }

        public string NewImageCachePath(ImageIdentifier identifier)
        {
            return PathUtils.FullPath(GetPath(SpecialPath.NewImageCachePath), identifier.AsPath());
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

        /// <summary>
        /// Joins a caller-given file name under the Ephemeral folder of dataDir.
        /// </summary>
        public string EphemeralPath(string fileName)
        {
            return PathUtils.FullPath(GetPath(SpecialPath.EphemeralPath), fileName);
        }

        /// <summary>
        /// Cuts off as many trailing characters as system32\ has, without checking the text:
        /// C:\Windows\system32\ gives C:\Windows\. The input must end with a system32 folder name
        /// and its trailing backslash.
        /// </summary>
        private String BuildWindowsDir(string currSystemDir)
        {
            return currSystemDir.Remove(currSystemDir.Length - "system32\\".Length);
        }

        /// <summary>
        /// Mirrors the future system's directory, with its volume part removed by
        /// PathUtils.UnvolumizedPath, under Scratchpad\, then adds config and a trailing backslash,
        /// so the result sits on the data directory's volume whichever volume the future system
        /// uses.
        /// </summary>
        private string ScratchpadPath()
        {
            return PathUtils.FullPath(dataDir, ScratchpadPathSuffix,
                                           PathUtils.UnvolumizedPath(Self.GetFutureSystem().SystemDirectory),
                                           "config")
                   + "\\";
        }

        /// <summary>
        /// Any exception from the configuration read or the join is logged at debug level, and the
        /// cached current system directory is used instead.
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

        /// <summary>
        /// Shared by the current and NonAlloyed cases; the system path must end in a backslash
        /// because the name is concatenated.
        /// </summary>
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

        /// <summary>
        /// Major version 5 uses setupapi.log directly in the Windows folder; every other version
        /// uses inf\setupapi.dev.log.
        /// </summary>
        private string SetupApiLogPath()
        {
            string windowsPath = GetPath(SpecialPath.WindowsDir);
            string setupApiLog = IsXp() ? "setupapi.log" : @"inf\setupapi.dev.log";
            return PathUtils.FullPath(windowsPath, setupApiLog);
        }

        /// <summary>
        /// Matches major version 5 only, so earlier versions take the non-5 branch as well.
        /// </summary>
        private static bool IsXp()
        {
            return Self.GetOsVersion().Version.Major == 5;
        }
    }
}
