/*
 * Declares the service's observable status. It covers current and pending-reboot desktop states,
 * progress and ignition progress tokens, activity flags, the supplement state, current and last
 * download PVD info, and last download and connect errors. It also holds tick values for uploads,
 * scans, agent updates and snoozing, and ignition step bookkeeping. Methods reset, update state
 * with progress, mark finalizing and cancel transfers or pending reboot state.
 */
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Service
{
    public interface IMarquee
    {
        DesktopState State { get; }
        DesktopState PendingRebootInvariantState { get; }
        /// <summary>
        /// Nullable and settable, so callers may both read and write null as a state of its own.
        /// </summary>
        CommitOperation? PendingBootCommitOperation { get; set; }
        IProgressToken ProgressToken { get; }
        IProgressToken IgnitionProgressToken { get; }
        bool CollectingSysreport { get; set; }
        bool VerifyingDownload { get; set; }
        bool RecordingLayer { get; set; }
        bool WasThrottledByServer { get; set; }
        DesktopSupplementState SupplementState { get; }
        PvdInfo CurrentDownloadCvdInfo { get; set; }
        PvdInfo LastDownloadCvdInfo { get; set; }
        ServerError LastDownloadServerError { get; set; }
        ServerError LastConnectServerError { get; set; }
        /// <summary>
        /// These tick values are plain longs and the interface fixes no clock for them, so readers
        /// must interpret them the same way writers produce them.
        /// </summary>
        long LastUploadSnapshotTicks { get; set; }
        long LastUploadTicks { get; set; }
        long LastFullUploadTicks { get; set; }
        long LastScanTicks { get; set; }
        bool UploadNowRequested { get; set; }
        /// <summary>
        /// ServiceStartupTicks has no setter here, unlike the surrounding tick values.
        /// </summary>
        long ServiceStartupTicks { get; }
        long LastAgentUpdateTicks { get; set; }
        long SnoozeUntilTicks { get; set; }
        long SysreportToken { get; set; }
        UploadType CurrentUploadType { get; set; }
        AbortDownloadType CurrentDownloadType { get; }

        /// <summary>
        /// CurrentIgnitionStepIndex has no setter, so through this interface it changes only via
        /// methods such as AdvanceIgnitionStep. TotalNumberOfIgnitionSteps is assigned directly.
        /// </summary>
        void AdvanceIgnitionStep();
        void SetIgnitionProgressToken(IProgressToken progressToken);
        void SetSupplementState(DesktopSupplementState supplementState);
        string CurrentIgnitionStepDescriptionResourceKey { get; set; }
        object[] CurrentIgnitionStepDescriptionFormatParameters { get; set; }
        int TotalNumberOfIgnitionSteps { get; set; }
        int CurrentIgnitionStepIndex { get; }
        string AuthenticationUserMessage { get; set; }

        /// <summary>
        /// Server's CVD info upon force upload.
        /// </summary>
        PvdInfo LastServerCvdInfoForForceUpload { get; set; }

        /// <summary>
        /// Server's manifest signature upon force upload.
        /// </summary>
        Signature LastServerManifestSignatureForForceUpload { get; set; }

        void Reset();
        /// <summary>
        /// Update pairs a new state with a progress token; UpdateWithManualProgress takes a state
        /// alone.
        /// </summary>
        void Update(DesktopState state, IProgressToken progress);
        void UpdateWithManualProgress(DesktopState state);
        void SetProgressToken(IProgressToken progress);
        void MarkFinalizing();
        void CancelTransfer();
        void CancelTransfer(CancelSource cancelSource);
        void CancelPendingRebootState();
    }
}
