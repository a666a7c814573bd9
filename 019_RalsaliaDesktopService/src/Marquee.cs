/*
 * Holds the desktop service's shared status: the current DesktopState flags with a supplement
 * state, the active transfer and ignition progress tokens, timestamps of the last upload, scan and
 * agent update, the latest server errors and download info, and ignition step progress. Every
 * write to State or SupplementState pushes both values to the desktop statistics object. Update
 * refuses new states while the current state is exactly Malfunction or PendingUpgrade, and
 * otherwise carries the PendingReboot flag forward. Upload and scan timestamps and the
 * RecordingLayer flag are written through to the volatile configuration and read back by the
 * constructor. Many fields are volatile or written with Interlocked.Exchange so that a write made
 * on one thread is seen by readers on another.
 */
using System;
using Ralsalia.Agent;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;


namespace Ralsalia.Desktop.Service
{
    public class Marquee : IMarquee
    {
        /// <summary>
        /// Backing field of SupplementState; assigning this public field directly skips the
        /// statistics update that the property setter performs.
        /// </summary>
        public DesktopSupplementState supplementState;
        /// <summary>
        /// Combines a base state with flag bits such as PendingReboot and Finalizing, which the
        /// helper methods below add or mask off.
        /// </summary>
        private volatile DesktopState state;
        /// <summary>
        /// Set to CommitOperation.Migration by MigrationOperation.FinishMigration and cleared by
        /// CancelPendingRebootState.
        /// </summary>
        private CommitOperation? pendingBootCommitOperation;
        private volatile IProgressToken progressToken;
        private volatile IProgressToken ignitionProgressToken;
        private volatile PvdInfo cvdInfo;
        private volatile PvdInfo lastDownloadCvdInfo;
        private volatile ServerError lastDownloadError;
        private volatile ServerError lastConnectError;
        /// <summary>
        /// The last-upload and scan tick fields are compared with UtcNow().Ticks in
        /// ReadTicksFromConfig, and zero means no recorded time.
        /// </summary>
        private long lastUploadSnapshotTicks;
        private long lastUploadTicks;
        private long lastFullUploadTicks;
        private long lastScanTicks;
        private long snoozeUntilTicks;
        /// <summary>
        /// Captured once in the constructor and exposed read-only through ServiceStartupTicks.
        /// </summary>
        private readonly long serviceStartupTicks;
        private long lastAgentUpdateTicks;
        private long sysreportToken;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(Marquee));
        private volatile UploadType currentUploadType;
        private volatile bool collectingSysreport = false;
        private volatile bool recordingLayer = false;
        private IVolatileConfiguration volatileConfig;

        public Marquee()
        {
            State = DesktopState.Idle;
            pendingBootCommitOperation = null;
            SupplementState = DesktopSupplementState.None;
            VerifyingDownload = false;
            // volatileConfig must be assigned before the next two lines, since both the
            // RecordingLayer read and ReadTicksFromConfig use it.
            volatileConfig = T.Self.GetVolatileConfiguration();
            recordingLayer = volatileConfig.GetBoolValue("RecordingLayer", false);
            // May zero and persist all tick values if any stored upload or scan time lies in the
            // future.
            ReadTicksFromConfig();
            serviceStartupTicks = T.Self.UtcNow().Ticks;
            cvdInfo = null;
            CurrentIgnitionStepIndex = 0;
            CurrentIgnitionStepDescriptionResourceKey = "";
            CurrentIgnitionStepDescriptionFormatParameters = new object[] { };
            ignitionProgressToken = null;
        }

        public DesktopState State
        {
            get
            {
                return state;
            }
            private set
            {
                state = value;
                // The statistics always receive both current values, so a change to either one
                // reports the pair.
                T.Self.GetDesktopStatistics().UpdateState(state, supplementState);
            }
        }

        /// <summary>
        /// Strips only the PendingReboot flag, e.g. Streaming|PendingReboot yields Streaming, so
        /// callers can compare the base state whether or not a reboot is pending.
        /// </summary>
        public DesktopState PendingRebootInvariantState
        {
            get
            {
                return PendingBootInvariant(state);
            }
        }


        public CommitOperation? PendingBootCommitOperation
        {
            get
            {
                return pendingBootCommitOperation;
            }
            set
            {
                pendingBootCommitOperation = value;
            }
        }

        private static DesktopState PendingBootInvariant(DesktopState state)
        {
            return state & ~DesktopState.PendingReboot;
        }

        public IProgressToken ProgressToken
        {
            get
            {
                return progressToken;
            }
        }
        public IProgressToken IgnitionProgressToken
        {
            get
            {
                return ignitionProgressToken;
            }
        }

        public bool CollectingSysreport
        {
            get
            {
                return collectingSysreport;
            }
            set
            {
                collectingSysreport = value;
            }
        }


        public bool VerifyingDownload { get; set; }

        public bool WasThrottledByServer { get; set; }

        /// <summary>
        /// The setter stores atomically with Interlocked.Exchange; the getter reads the field
        /// directly.
        /// </summary>
        public long SysreportToken
        {
            get
            {
                return sysreportToken;
            }
            set
            {
                Interlocked.Exchange(ref sysreportToken, value);
            }
        }

        /// <summary>
        /// The value is persisted before the field changes, and the constructor reads it back with
        /// a default of false.
        /// </summary>
        public bool RecordingLayer
        {
            get
            {
                return recordingLayer;
            }
            set
            {
                volatileConfig.SetBoolValue("RecordingLayer", value);
                recordingLayer = value;
            }
        }

        /// <summary>
        /// Written to the volatile configuration first, then stored atomically; ReadTicksFromConfig
        /// restores it at construction.
        /// </summary>
        public long LastUploadTicks
        {
            get
            {
                return lastUploadTicks;
            }
            set
            {
                volatileConfig.SetInt64Value("LastUploadTicks", value);
                Interlocked.Exchange(ref lastUploadTicks, value);
            }
        }

        public long LastUploadSnapshotTicks
        {
            get
            {
                return lastUploadSnapshotTicks;
            }
            set
            {
                volatileConfig.SetInt64Value("LastUploadSnapshotTicks", value);
                Interlocked.Exchange(ref lastUploadSnapshotTicks, value);
            }
        }

        /// <summary>
        /// Unlike the other tick properties this one is never persisted, and it is zeroed by
        /// UpdateAgent after each Update or MarkFinalizing and by Reset.
        /// </summary>
        public long LastAgentUpdateTicks
        {
            get
            {
                return lastAgentUpdateTicks;
            }
            set
            {
                Interlocked.Exchange(ref lastAgentUpdateTicks, value);
            }
        }

        public long LastFullUploadTicks
        {
            get
            {
                return lastFullUploadTicks;
            }
            set
            {
                volatileConfig.SetInt64Value("LastFullUploadTicks", value);
                Interlocked.Exchange(ref lastFullUploadTicks, value);
            }
        }

        public long LastScanTicks
        {
            get
            {
                return lastScanTicks;
            }
            set
            {
                volatileConfig.SetInt64Value("LastScanTicks", value);
                Interlocked.Exchange(ref lastScanTicks, value);
            }
        }

        public bool UploadNowRequested { get; set; }

        public DesktopSupplementState SupplementState
        {
            get
            {
                return supplementState;
            }
            private set
            {
                supplementState = value;
                T.Self.GetDesktopStatistics().UpdateState(state, supplementState);
            }
        }

        /// <summary>
        /// Also zeros the byte counters of the current progress token, so progress shown for the
        /// earlier activity does not carry over.
        /// </summary>
        public void SetSupplementState(DesktopSupplementState supplementState)
        {
            SupplementState = supplementState;
            ClearProgressToken();
        }

        /// <summary>
        /// Resets ByteCount and TotalBytes on the existing token rather than replacing it; does
        /// nothing when no token is set.
        /// </summary>
        private void ClearProgressToken()
        {
            logger.TraceFormat("ClearProgressToken");
            if (progressToken == null)
            {
                return;
            }
            progressToken.ByteCount = 0;
            progressToken.TotalBytes = 0;
        }

        public void UpdateWithManualProgress(DesktopState state)
        {
            logger.InfoFormat("ChangeStateWithManual {0}", state);
            Update(state, T.Self.CreateManualProgressToken());
        }

        /// <summary>
        /// SupplementState is reset to None before the stubborn-state check, so it is cleared even
        /// when the state change is refused. While the current state equals Malfunction or
        /// PendingUpgrade exactly, the call changes neither State nor the progress token and does
        /// not zero the agent update ticks.
        /// </summary>
        public void Update(DesktopState newState, IProgressToken progress)
        {
            SupplementState = DesktopSupplementState.None;
            if (IsMalfunction(state) || IsPendingUpgrade(state)) // Malfunction and Upgrade are very stubborn
            {
                return;
            }
            progressToken = progress;
            switch (newState)
            {
                // These two states replace the whole value, dropping any PendingReboot flag.
                case DesktopState.Malfunction:
                case DesktopState.PendingUpgrade:
                    State = newState;
                    break;
                default:
                    // Keeps the PendingReboot bit of the old state, e.g. old Idle|PendingReboot
                    // with newState Streaming gives Streaming|PendingReboot.
                    State = newState | PendingBootFlag(state);
                    break;
            }

            // Zeroing lastAgentUpdateTicks follows every accepted state change.
            UpdateAgent();
        }

        /// <summary>
        /// Adds Finalizing to whatever state is current without the Malfunction/PendingUpgrade
        /// check that Update applies; BaseState masks it off again for CurrentDownloadType.
        /// </summary>
        public void MarkFinalizing()
        {
            State |= DesktopState.Finalizing;
            UpdateAgent();
        }

        private static DesktopState PendingBootFlag(DesktopState state)
        {
            return state & DesktopState.PendingReboot;
        }

        private bool IsPendingUpgrade(DesktopState state)
        {
            return state == DesktopState.PendingUpgrade;
        }

        private static bool IsMalfunction(DesktopState state)
        {
            return state == DesktopState.Malfunction;
        }

        /// <summary>
        /// ZeroTicks goes through the property setters, so the zeros are also written to the
        /// volatile configuration.
        /// </summary>
        public void Reset()
        {
            logger.Debug("Reset");
            ZeroTicks();
            LastAgentUpdateTicks = 0;
        }

        private void ReadTicksFromConfig()
        {
            lastUploadSnapshotTicks = volatileConfig.GetInt64Value("LastUploadSnapshotTicks", 0);
            lastUploadTicks = volatileConfig.GetInt64Value("LastUploadTicks", 0);
            lastFullUploadTicks = volatileConfig.GetInt64Value("LastFullUploadTicks", 0);
            lastScanTicks = volatileConfig.GetInt64Value("LastScanTicks", 0);

            var currentTicks = T.Self.UtcNow().Ticks;
            logger.DebugFormat("ReadTicksFromConfig: lastUploadTicks={0}, lastFullUploadTicks={1}, lastScanTicks={2}, currentTicks={3} lastUploadSnapshotTicks = {4}",
                lastUploadTicks, lastFullUploadTicks, lastScanTicks, currentTicks, lastUploadSnapshotTicks);
            // If any of the three timestamps is later than now, e.g. a stored 900 against a
            // current 500, all four values including the snapshot ticks are zeroed and persisted;
            // the snapshot ticks alone do not trigger this.
            if (lastUploadTicks > currentTicks || lastFullUploadTicks > currentTicks
                || lastScanTicks > currentTicks)
            {
                ZeroTicks();
            }
        }

        private void ZeroTicks()
        {
            logger.Debug("ZeroTicks");
            LastUploadTicks = 0;
            LastFullUploadTicks = 0;
            LastScanTicks = 0;
            LastUploadSnapshotTicks = 0;
        }

        /// <summary>
        /// Zero means the agent has no recorded update time since the last state change.
        /// </summary>
        private void UpdateAgent()
        {
            Interlocked.Exchange(ref lastAgentUpdateTicks, 0);
        }

        public long ServiceStartupTicks
        {
            get { return serviceStartupTicks; }
        }


        public UploadType CurrentUploadType
        {
            get
            {
                return currentUploadType;
            }
            set
            {
                currentUploadType = value;
            }
        }

        public PvdInfo CurrentDownloadCvdInfo
        {
            get
            {
                return cvdInfo;
            }
            set
            {
                cvdInfo = value;
            }
        }

        public PvdInfo LastDownloadCvdInfo
        {
            get
            {
                return lastDownloadCvdInfo;
            }
            set
            {
                lastDownloadCvdInfo = value;
            }
        }

        public PvdInfo LastServerCvdInfoForForceUpload { get; set; }

        public Signature LastServerManifestSignatureForForceUpload { get; set; }

        public ServerError LastDownloadServerError
        {
            get
            {
                return lastDownloadError;
            }
            set
            {
                lastDownloadError = value;
            }
        }

        public ServerError LastConnectServerError
        {
            get
            {
                return lastConnectError;
            }
            set
            {
                lastConnectError = value;
            }
        }

        public long SnoozeUntilTicks
        {
            get
            {
                return snoozeUntilTicks;
            }
            set
            {
                Interlocked.Exchange(ref snoozeUntilTicks, value);
            }
        }

        public void CancelTransfer()
        {
            CancelTransfer(CancelSource.Undefined);
        }
        
        public void CancelTransfer(CancelSource cancelSource)
        {
            // Copies the volatile field once so the null check and the call use the same token
            // even if SetProgressToken replaces it concurrently.
            IProgressToken tokenLocal = progressToken;
            if (tokenLocal != null)
            {
                logger.TraceFormat("CancelTransfer: token isn't null, caling CancelTransfer with source:{0}", cancelSource);
                tokenLocal.CancelTransfer(cancelSource);
            }
        }

        /// <summary>
        /// Assigns Idle outright, clearing PendingReboot and every other flag, and bypasses the
        /// Malfunction/PendingUpgrade check in Update.
        /// </summary>
        public void CancelPendingRebootState()
        {
            State = DesktopState.Idle;
            PendingBootCommitOperation = null;
        }

        /// <summary>
        /// Moves to the next step and clears its description, parameters and progress token so the
        /// new step starts empty; the index starts at 0 and is not checked against
        /// TotalNumberOfIgnitionSteps.
        /// </summary>
        public void AdvanceIgnitionStep()
        {
            this.CurrentIgnitionStepIndex++;
            this.CurrentIgnitionStepDescriptionResourceKey = "";
            this.CurrentIgnitionStepDescriptionFormatParameters = new object[] { };
            this.ignitionProgressToken = null;
        }

        public void SetIgnitionProgressToken(IProgressToken progressToken)
        {
            this.ignitionProgressToken = progressToken;
        }

        public void SetProgressToken(IProgressToken progressToken)
        {
            this.progressToken = progressToken;
        }
        public string CurrentIgnitionStepDescriptionResourceKey
        {
            get;
            set;
        }

        public object[] CurrentIgnitionStepDescriptionFormatParameters
        {
            get;
            set;
        }

        public int TotalNumberOfIgnitionSteps
        {
            get;
            set;
        }

        public int CurrentIgnitionStepIndex
        {
            get;
            private set;
        }

        public string AuthenticationUserMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Maps the state with Finalizing removed to an abort type, e.g. Streaming|Finalizing gives
        /// StreamingIgnition. Migration takes its type from the container's deploy parameters, and
        /// any value not listed, such as a state still carrying another flag, throws
        /// InvalidOperationException.
        /// </summary>
        public AbortDownloadType CurrentDownloadType
        {
            get
            {
                switch (BaseState(State))
                {
                    case DesktopState.Migration:
                        return T.Self.GetContainer().DeployImageOperationParams.DownloadTypeForAbort;
                    case DesktopState.UploadChanges:
                        return AbortDownloadType.None;
                    case DesktopState.Streaming:
                        return AbortDownloadType.StreamingIgnition;
                    case DesktopState.PendingRebootStreaming:
                        return AbortDownloadType.Prefetch;
                    default:
                        throw new System.InvalidOperationException(string.Format("Cannot convert state {0} to AbortDownloadType", State));
                }
            }
        }

        private static DesktopState BaseState(DesktopState state)
        {
            return state & ~DesktopState.Finalizing;
        }
    }
}
