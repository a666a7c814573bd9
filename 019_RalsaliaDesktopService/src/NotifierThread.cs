/*
 * Runs two periodic workers. The GUI worker rebuilds one shared DesktopServiceStatus from the
 * marquee, container and agent, then pushes it to the notifier, the credential provider and, at a
 * slower rate, the agent. The machine-info worker reads user and computer details, compares them
 * with the previous pass and refreshes the agent's container characteristics only when something
 * changed or a refresh was forced. Neither worker is started in Cocato capture mode. Stop and
 * FailStop end both workers; FailStop also reports a malfunction state.
 */
using System;
using System.Diagnostics;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class NotifierThread : INotifierThread
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(NotifierThread));
        /// <summary>
        /// One instance reused and overwritten on every GUI pass; fields not set by BuildStatus or
        /// the progress steps keep their previous values.
        /// </summary>
        private DesktopServiceStatus status = new DesktopServiceStatus();
        private INotifier notifier = T.Self.GetSafeNotifier();
        /// <summary>
        /// userData and computerGroups hold the values from the previous machine-info pass, used to
        /// detect changes.
        /// </summary>
        private UserData userData = UserData.Empty;
        private string computerGroups = "";
        private IWorkerThread guiThread;
        private IMarquee marquee = T.Self.GetMarquee();
        private IContainer container = T.Self.GetContainer();
        private IConfiguration configuration = T.Self.GetConfiguration();
        /// <summary>
        /// Counts GUI passes so LogStatus can raise every sixtieth message to trace level.
        /// </summary>
        private long logCounter = 0;
        private IWorkerThread machineInfoThread;
        private IContainerCharacteristicsFetcher characteristicsFetcher;
        private IBranchReflectorAnomalyMonitor brAnomalyMonitor = T.Self.GetBranchReflectorAnomalyMonitor();
        private string serverAddress;
        /// <summary>
        /// Volatile because ForceUpdateCharacteristics sets it from a caller's thread while the
        /// machine-info worker reads and clears it.
        /// </summary>
        private volatile bool forceUpdateMachineInfo = false;
        /// <summary>
        /// Cached after the first non-empty lookup; an empty result from a failed lookup is retried
        /// on the next pass.
        /// </summary>
        private string hostname = null;

        public NotifierThread()
        {
            this.characteristicsFetcher = this.container.CharacteristicsFetcher;
            this.serverAddress = T.Self.GetServerAddress();

            this.StartWorkerThread();
        }

        static private bool IsRunningAsCocatoMode()
        {
            return T.Self.GetConfiguration().GetConfigBool("RunningAsCocatoCaptureTool");
        }

        private long AgentUpdateIntervalTicks
        {
            // Converts milliseconds to 100-nanosecond ticks. For example, 30000 ms becomes
            // 300,000,000 ticks. The 10000L makes the product a long, so large intervals do not
            // overflow int.
            get { return this.configuration.GetConfigInt("AgentUpdateIntervalMs") * 10000L; }
        }

        private void StartWorkerThread()
        {
            // In Cocato mode both worker fields stay null, which is why Stop and FailStop check
            // them before aborting.
            if (IsRunningAsCocatoMode())
            {
                return;
            }

            int guiUpdateIntervalMs = this.configuration.GetConfigInt("GuiUpdateIntervalMs");
            // Integer division, so a 1500 ms interval is logged as 1 second.
            logger.DebugFormat("Starting GUI update thread (running every {0} seconds)", (guiUpdateIntervalMs / 1000));
            this.guiThread = T.Self.CreateWorkerThread(this.UpdateNotifier, guiUpdateIntervalMs);

            int machineInfoUpdateIntervalMs = this.configuration.GetConfigInt("MachineInformationUpdateIntervalMs");
            logger.DebugFormat("Starting machine info update thread (running every {0} seconds)", (machineInfoUpdateIntervalMs / 1000));
            this.machineInfoThread = T.Self.CreateWorkerThread(this.UpdateMachineInformation, machineInfoUpdateIntervalMs);
        }

        public void Stop()
        {
            this.logger.Debug("NotifierThread stopping.");
            if (this.guiThread != null)
            {
                this.guiThread.Abort(true);
            }
            if (this.machineInfoThread != null)
            {
                this.machineInfoThread.Abort(true);
            }
        }

        public void FailStop()
        {
            this.logger.Debug("NotifierThread stopping (FailStop).");
            if (this.guiThread != null)
            {
                this.guiThread.Abort(false);
            }
            if (this.machineInfoThread != null)
            {
                this.machineInfoThread.Abort(false);
            }

            // Set after the workers are aborted, so this Malfunction status is the last one sent
            // to the notifier.
            this.status.state = DesktopState.Malfunction;
            this.notifier.SetStatus(status);
        }

        public void UpdateNotifier()
        {
            // Each step runs on every GUI pass in this order; the status is built and sent before
            // streaming status, announcements and the credential provider are updated.
            this.SetStatus();
            this.SetStreamingStatus();
            this.SendPersistedAnnouncement();
            this.UpdateCredentialProvider();
        }

        private void UpdateCredentialProvider()
        {
            T.Self.UpdateCredentialProvider(this.status);
        }

        public void UpdateMachineInformation()
        {
            this.logger.Debug("Updating machine information");
            // notifier can go down
            UserData newUserData = this.notifier.GetUserData();
            // ActiveDirectory calls tend to hang, and we want to be able to run BR if AD hangs
            string newComputerGroups = T.Self.GetComputerActiveDirectoryGroups();

            this.SetUserProfile();

            bool importantDetailsChanged = this.UpdateUserName(newUserData);
            // The update call is on the left of each ||, so every Update method runs and records
            // its value even after an earlier one already reported a change.
            importantDetailsChanged = this.UpdateUserGroups(newUserData) || importantDetailsChanged;
            importantDetailsChanged = this.UpdateComputerGroups(newComputerGroups) || importantDetailsChanged;
            // Reading the force flag also clears it, so one ForceUpdateCharacteristics request
            // causes at most one extra refresh.
            importantDetailsChanged = this.ForceUpdateMachineInfo() || importantDetailsChanged;

            this.logger.DebugFormat("Important machine parameters changed? {0}", importantDetailsChanged);
            // Note: The agent is going to fetch the characteristics once initialized,
            // so we only need to refresh it if something important changed.
            if (importantDetailsChanged || this.IsPendingGatewayAuthentication())
            {
                this.UpdateContainerCharacteristics();
            }

            // Stored even when empty, so a name going from alice to empty and back to alice counts
            // as a change on the third pass.
            this.userData = newUserData;
            this.computerGroups = newComputerGroups;
        }

        private void SetStatus()
        {
            // BuildStatus must come first: CalculateProgressToken reads the supplementState it
            // sets, and the notifier and agent receive the finished status.
            this.BuildStatus();
            this.LogStateWithBranchReflectorAnomalyMonitor();
            this.LogStatus();
            this.CalculateProgressToken();
            this.SetIgnitionProgressToken();
            this.notifier.SetStatus(this.status);
            this.UpdateAgentIfNeeded();
        }

        private void LogStateWithBranchReflectorAnomalyMonitor()
        {
            this.brAnomalyMonitor.LogState(this.status.state);
        }

        private void UpdateAgentIfNeeded()
        {
            IAgent agent = T.Self.UnsafeGetAgent();
            if (agent == null)
            {
                // The service must be down.
                return;
            }

            long nowTicks = T.Self.UtcNow().Ticks;
            // Rate limit shared through the marquee. With a 30000 ms interval, a pass 20 seconds
            // after the last agent update (200,000,000 ticks) returns here; one 30 seconds or more
            // after it sends the status.
            if (nowTicks < this.marquee.LastAgentUpdateTicks + this.AgentUpdateIntervalTicks)
            {
                return;
            }

            agent.UpdateStatus(this.status);
            this.marquee.LastAgentUpdateTicks = nowTicks;
        }

        private void BuildStatus()
        {
            status.serverAddress = this.serverAddress;
            status.connected = this.SafeGetConnected();
            status.external = this.SafeGetExternal();
            status.state = this.CalculateState();
            status.verifyingDownload = this.marquee.VerifyingDownload;
            status.lastUploadSnapshotTime = this.marquee.LastUploadSnapshotTicks;
            status.supplementState = this.marquee.SupplementState;
            status.needStreaming = this.GetNeedStreaming();
            status.actualBaseImage = this.GetActualBaseImage();
            status.isReferenceMachine = this.SafeIsReferenceMachine();
            status.ignitionStepDescriptionResourceKey = this.marquee.CurrentIgnitionStepDescriptionResourceKey;
            status.ignitionStepDescriptionFormatParameters = this.marquee.CurrentIgnitionStepDescriptionFormatParameters;
            status.currentIgnitionStepIndex = this.marquee.CurrentIgnitionStepIndex;
            status.totalIgnitionSteps = this.marquee.TotalNumberOfIgnitionSteps;
            status.authenticationUserMessage = this.marquee.AuthenticationUserMessage;
            status.policyId = this.GetPolicyIdentifier();
            status.hostName = this.GetHostName();
        }

        private BiInfo GetActualBaseImage()
        {
            // No server CVD means no actual base image identifier to look up, so no image is
            // reported.
            if (this.container.ServerCvd == null)
            {
                return null;
            }

            ImageIdentifier actualBaseImageIdentifier = this.container.ServerCvd.ActualBaseImageIdentifier;

            // Returns the first entry whose Id equals the server's actual base image identifier,
            // or null if none does.
            foreach (BiInfo biInfo in this.container.ActualImagesInfo)
            {
                if (biInfo.Id.Equals(actualBaseImageIdentifier))
                {
                    return biInfo;
                }
            }

            return null;
        }

        private string GetHostName()
        {
            if (string.IsNullOrEmpty(hostname))
            {
                hostname = AcquireHostName();
            }

            return hostname;
        }

        private string AcquireHostName()
        {
            try
            {
                return T.Self.GetWin32Api().GetComputerName();
            }
            catch (Exception ex)
            {
                this.logger.WarnFormat("Failed to get host name: {0}", ex.Message);
                return string.Empty;
            }
        }

        private PolicyIdentifier GetPolicyIdentifier()
        {
            if (this.container.LocalCvd == null)
            {
                return null;
            }

            return this.container.LocalCvd.PolicyIdentifier;
        }

        private bool SafeIsReferenceMachine()
        {
            if (this.container.ServerCvd == null)
            {
                return false;
            }

            // Even when the server CVD marks the machine as a reference, these two states report
            // false.
            switch (this.marquee.State)
            {
                case DesktopState.ProvisioningBiClonePending:
                case DesktopState.PvdNotAssigned:
                    // We don't want to set a Reference machine while uninstalling
                    return false;
                default:
                    return this.container.ServerCvd.Reference;
            }
        }

        private bool IsPendingGatewayAuthentication()
        {
            return this.marquee.State == DesktopState.PendingUserAuthentication_Gateway;
        }

        private void SetStreamingStatus()
        {
            IStreamRequestWorker worker = T.Self.GetStreamRequestWorker();
            if (worker == null)
            {
                return;
            }

            this.notifier.SetStreamingStatus(worker.PendingRequests);
        }

        private void SendPersistedAnnouncement()
        {
            Announcement announcement;
            string itemName;

            // The announcement is removed from persistence only when the notifier accepts it, so a
            // failed attempt is retried on each later GUI pass.
            if (!this.container.GetPersistedAnnouncement(out announcement, out itemName))
            {
                return;
            }

            if (this.notifier.Announce(announcement, itemName))
            {
                // Don't send the same announcement again.
                this.container.RemovePersistedAnnouncement();
            }

            // Else - leave the announcement persisted, we'll retry later.
        }

        private bool GetNeedStreaming()
        {
            IStreamRequestWorker worker = T.Self.GetStreamRequestWorker();
            if (worker == null)
            {
                return false;
            }

            return worker.NeedsStreaming;
        }

        private void LogStatus()
        {
            // Passes 0, 60, 120 and so on log at trace level; all others log at verbose level.
            if (logCounter % 60 == 0)
            {
                logger.TraceFormat("Setting notifier status, state = {0}, connected = {1}", status.state, status.connected);
            }
            else
            {
                logger.VerboseFormat("Setting notifier status, state = {0}, connected = {1}", status.state, status.connected);
            }
            logCounter++;
        }

        private bool SafeGetConnected()
        {
            IAgent agent = T.Self.UnsafeGetAgent();
            if (agent == null)
            {
                return false;
            }

            return agent.Connected;
        }

        private bool SafeGetExternal()
        {
            IAgent agent = T.Self.UnsafeGetAgent();
            if (agent == null)
            {
                return false;
            }

            return agent.External;
        }

        private DesktopState CalculateState()
        {

            // The checks are ordered by precedence, and the first match wins. Throttling only
            // overrides Idle. Recording a layer overrides snooze and everything after it. The
            // three branch reflector checks require Idle and a current download, and each compares
            // the last download server error with one specific value.
            if (this.marquee.WasThrottledByServer && this.marquee.State == DesktopState.Idle)
            {
                return DesktopState.Throttled;
            }
            else if (this.marquee.RecordingLayer)
            {
                return DesktopState.RecordingLayer;
            }
            else if (this.InSnooze())
            {
                return DesktopState.Snoozed;
            }
            else if (this.IsBranchReflectorStatus(ServerError.BranchReflectorBusy))
            {
                return DesktopState.BranchReflectorIsBusy;
            }
            else if (this.IsBranchReflectorStatus(ServerError.BranchReflectorCaching))
            {
                return DesktopState.BranchReflectorIsCaching;
            }
            else if (this.IsBranchReflectorStatus(ServerError.BranchReflectorNotAvailable))
            {
                return DesktopState.NoPotentialBranchReflectors;
            }
            else if (this.IsProvisioning(this.marquee.State))
            {
                return this.GetProvisioningState(this.marquee.State);
            }
            else
            {
                return this.marquee.State;
            }
        }

        private DesktopState GetProvisioningState(DesktopState state)
        {
            // Treats DesktopState as bit flags: clears the bits of Provisioning and sets those of
            // UploadChanges, keeping any other bits the state has.
            return ((state & ~DesktopState.Provisioning)
                        | DesktopState.UploadChanges);
        }

        private bool IsProvisioning(DesktopState state)
        {
            switch (state)
            {
                case DesktopState.Provisioning:
                case DesktopState.Provisioning_Initializing:
                case DesktopState.ProvisioningBiClonePending:
                    // First let's verify we are connected to a server.
                    if (this.container.ServerCvd == null)
                    {
                        return false;
                    }

                    return ContainerLore.NeedsProvisioning(this.container);
            }

            return false;
        }

        private bool IsBranchReflectorStatus(ServerError status)
        {
            return (status.Equals(this.marquee.LastDownloadServerError) &&
                    this.marquee.State == DesktopState.Idle &&
                    this.marquee.CurrentDownloadCvdInfo != null);
        }

        private bool InSnooze()
        {
            long nowTicks = T.Self.UtcNow().Ticks;
            // The comparison is inclusive, so the machine counts as snoozed up to and including
            // the stored tick; any earlier SnoozeUntilTicks means not snoozed.
            return (this.marquee.SnoozeUntilTicks >= nowTicks);
        }

        private bool UpdateUserName(UserData newUserData)
        {
            // An empty name is never pushed to the characteristics fetcher; only a non-empty value
            // that differs from the previous pass counts as a change.
            if (newUserData.userName != "" && newUserData.userName != this.userData.userName)
            {
                this.logger.TraceFormat("Setting user name to {0}", newUserData.userName);
                this.characteristicsFetcher.SetUserName(newUserData.userName);
                return true;
            }

            return false;
        }

        private bool UpdateUserGroups(UserData newUserData)
        {
            if (newUserData.userGroups != "" && newUserData.userGroups != this.userData.userGroups)
            {
                this.logger.TraceFormat("Setting user groups to {0}", newUserData.userGroups);
                this.characteristicsFetcher.SetUserGroups(newUserData.userGroups);
                return true;
            }

            return false;
        }

        private bool UpdateComputerGroups(string newComputerGroups)
        {
            if (newComputerGroups != "" && newComputerGroups != this.computerGroups)
            {
                this.logger.TraceFormat("Setting computer groups {0}", newComputerGroups);
                this.characteristicsFetcher.SetComputerGroups(newComputerGroups);
                return true;
            }

            return false;
        }

        private void SetUserProfile()
        {
            UserProfile userProfile = this.notifier.GetUserProfile();
            // A null profile leaves whatever profile the fetcher already has; it does not count
            // toward the change checks.
            if (userProfile == null)
            {
                return;
            }

            this.characteristicsFetcher.SetUserProfile(userProfile);
        }

        private void UpdateContainerCharacteristics()
        {
            IAgent agent = T.Self.UnsafeGetAgent();
            if (agent == null)
            {
                // The service must be down.
                return;
            }

            this.logger.TraceFormat("Updating agent with new characteristics");
            ContainerCharacteristics characteristics = this.characteristicsFetcher.FetchCharacteristics();
            this.logger.TraceFormat("Calling agent with fetched characteristics");
            agent.UpdateContainerCharacteristics(characteristics);
        }

        private void SetIgnitionProgressToken()
        {
            // The return value is ignored here. With a token present, the counts are copied but
            // ignitionProgress.progress keeps its earlier value; it is only reset, to zero, when
            // there is no token.
            CopyProgressToken(this.marquee.IgnitionProgressToken, this.status.ignitionProgress);
        }

        private void CalculateProgressToken()
        {
            if (!CopyProgressToken(this.marquee.ProgressToken, this.status.progress))
            {
                return;
            }

            // The percentage is computed only when a token was copied; otherwise CopyProgressToken
            // has already set it to zero.
            this.status.progress.progress = T.Self.GetProgressPercent(this.status.supplementState, this.status.progress);
            logger.VerboseFormat("Transfer progress: {0}/{1}", this.status.progress.currentBytes, this.status.progress.totalBytes);
        }

        private static bool CopyProgressToken(IProgressToken sourceToken, DesktopTransferProgress destStatus)
        {
            // With no token, every field including the percentage is zeroed and false is returned.
            // With a token, only the four counts are copied and progress is left to the caller.
            if (sourceToken == null)
            {
                // Nothing to do in this iteration.
                destStatus.currentBytes = 0;
                destStatus.totalBytes = 0;
                destStatus.currentFiles = 0;
                destStatus.totalFiles = 0;
                destStatus.progress = 0;
                return false;
            }

            destStatus.currentBytes = sourceToken.ByteCount;
            destStatus.totalBytes = sourceToken.TotalBytes;
            destStatus.currentFiles = sourceToken.FileCount;
            destStatus.totalFiles = sourceToken.TotalFiles;
            return true;
        }

        public bool ForceUpdateMachineInfo()
        {
            // Read-and-clear, so the flag is reported true once per ForceUpdateCharacteristics
            // call, however many calls came before.
            bool result = this.forceUpdateMachineInfo;
            this.forceUpdateMachineInfo = false;

            return result;
        }

        public void ForceUpdateCharacteristics()
        {
            this.forceUpdateMachineInfo = true;
            // The flag is set before waking the worker, so the pass the wakeup triggers sees it.
            this.machineInfoThread.Wakeup();
        }
    }
}
