/*
 * Special path names as enum members with no explicit values, so each takes its zero-based
 * declaration position. DataDir is 0, ScratchpadPath is 13 and TempPstMapPath is 76, and the 90th
 * and last member, ScratchPad_IrreplacableDestinations, is 89.
 */
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public enum SpecialPath
    {
        /// <summary>
        /// Inserting or removing a member shifts every later value by one, so any stored or
        /// exchanged number would then name a different path; new members go at the end.
        /// </summary>
        DataDir,
        /// <summary>
        /// Many members come as a plain form with a NonAlloyed form, or as a form with a Temp form.
        /// Each is a separate value that needs its own handling wherever members are mapped to
        /// paths.
        /// </summary>
        NonAlloyedDataDir,
        SystemDir,
        NonAlloyedSystemDir,
        WindowsDir,
        NonAlloyedWindowsDir,
        WindowsDirForWin8Components,
        ProgramDir,
        NonAlloyedProgramDir,
        TempDir,
        PolicyPath,
        StreamingAreaPath,
        StagingAreaPath,
        ScratchpadPath,
        ScratchpadRoot,
        FileRestoreAreaPath,
        FutureDriverLibraryPath,
        LocalDriverLibraryPath,
        PvdInfoPath,
        PvdManifestPath,
        StreamingManifestPath,
        TempStreamingManifestPath,
        CertificateBundlePath,
        TempCertificateBundlePath,
        OfflineFileMapPath,
        TempOfflineFileMapPath,
        TempMachineManifestPath,
        TempMachineStreamingManifestPath,
        TempProfileStreamingManifestPath,
        TempImageStreamingManifestPath,
        TempArchiveStreamingManifestPath,
        HintsPath,
        HintsBackupPath,
        PivotHintsPath,        
        PivotPreBootHintsPath,
        NonAlloyedPivotPreBootHintsPath,
        PivotTempFilePath,
        PivotFilePath,
        MirageNativeLogPath,
        NonAlloyedMirageNativeLogPath,
        NonAlloyedPivotFilePath,                
        PivotExeFilePath,
        ManifestCachePath,
        ImageCachePath,
        OldImageCachePath,
        NewImageCachePath,
        TempPvdInfoPath,
        LogBookPath,
        CurrentLogBookPath,
        LocalManifestPath,
        TempLocalManifestPath,        
        AgentWorkDir,
        MiniDumpPath,
        HardLinkStewardPath,
        SetupApiLogPath,
        LocalPstSignaturesPath,
        LastUploadPstSignaturesPath,
        TempBiInfoPath,
        BiInfoPath,
        FusionDatabaseDir,
        DriverBundleDir,        
        MshelpDatabaseDir,
        PreserveNetworkConfigPath,
        PreserveNetworkConfigOnPreCommitPath,
        PreserveNetworkConfigOnStartUpPath,
        OfficeLicensesDir,
        UserProfilesPath,
        EvictionDir,
        EphemeralPath,
        PreLayerRecordingPath,
        PostLayerRecordingPath,
        DeltaLayerRecordingPath,
        UnsentEventsPath,
        EphemeralHivesPath,
        CurrentUploadManifestPath,
        CurrentNextServerManifestPath,
        TempPstMapPath,
        /// <summary>
        /// Several members share a line here but still count in order, so QaReports is 77,
        /// MachineData is 82, CocatoFileCapture is 83 and PstDataIndex is 88.
        /// </summary>
        QaReports, OfficeUpgradeCounter, OfficeRearmToken, MirageLogDir, MirageLogDeleted, MachineData,
        CocatoFileCapture, CocatoRegistryCapture, StreamCancelFlag, PendingStreamingPath, PstDataFile, PstDataIndex,
        ScratchPad_IrreplacableDestinations
    }
}
