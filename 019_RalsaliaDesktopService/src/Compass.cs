/*
 * Picks the one action the desktop service should run next, and how many milliseconds to wait
 * before running it, from the agent's connection state, the container, the marquee state and
 * configuration. Each public entry point builds a fresh Compass, runs one decision pass that
 * writes nextAction and intervalToWait, and returns both; only the static random boot-snooze
 * addition lasts between calls. The online and offline passes each walk an ordered chain of checks
 * joined with short-circuit ||, and the first check that returns true has already set the action.
 * When no check claims the decision, an upload starts at once. Many checks share one helper that
 * compares stored tick stamps with millisecond intervals, and it treats a stamp at or after now as
 * elapsed.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Each instance decides once and is then discarded; the two static methods are the only way to
    /// create one.
    /// </summary>
    public class Compass
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(Compass));

        /// <summary>
        /// Milliseconds before nextAction should run. Checks that set only nextAction leave it at
        /// its default of 0, so those actions run at once.
        /// </summary>
        private int intervalToWait;
        
        /// <summary>
        /// Every completed pass leaves this set, either by a check or by the upload fallback.
        /// </summary>
        private Action nextAction;

        /// <summary>
        /// These collaborators are fetched from T.Self each time an instance is created, so every
        /// decision sees the current objects.
        /// </summary>
        private IContainer container = T.Self.GetContainer();
        private IDesktopService desktopService = T.Self.GetDesktopService();
        private IConnecteur connecteur = T.Self.GetConnecteur();
        private IMarquee marquee = T.Self.GetMarquee();
        private IStreamRequestWorker streamRequestWorker = T.Self.GetStreamRequestWorker();
        private IConfiguration config = T.Self.GetConfiguration();
        private Agent.IAgent agent = T.Self.GetAgent();
        private IVolatileConfiguration volatileConfiguration = T.Self.GetVolatileConfiguration();

        /// <summary>
        /// Shared by all instances, so the random boot-snooze extra is drawn at most once while it
        /// stays nonzero.
        /// </summary>
        private static int randomBootSnoozeAddition = 0;

        private Compass()
        {
        }

        /// <summary>
        /// Used for the connected path. If the agent turns out not to be connected, the result is
        /// NoOperationAction with an interval of 0.
        /// </summary>
        public static Action SelectNextActionOnline(out int interval)
        {
            var compass = new Compass();
            compass.GoOnline();
            interval = compass.intervalToWait;
            return compass.nextAction;
        }

        /// <summary>
        /// Mirror of the online entry point. A connected agent yields NoOperationAction with an
        /// interval of 0.
        /// </summary>
        public static Action SelectNextActionOffline(out int interval)
        {
            var compass = new Compass();
            compass.GoOffline();
            interval = compass.intervalToWait;
            return compass.nextAction;
        }

        private void GoOnline()
        {
            if (!agent.Connected)
            {
                nextAction = desktopService.NoOperationAction;
                return;
            }
            SelectOnlineAction();
        }

        private void GoOffline()
        {
            if (agent.Connected) 
            {
                nextAction = desktopService.NoOperationAction;
                return;
            }
            SelectOfflineAction();
        }

        private void SelectOnlineAction()
        {
            // A false result from SelectOnline means no check chose anything, so the fallback is a
            // fresh upload with no wait.
            if (!SelectOnline())
            {
                ScheduleUpload();
            }
        }

        private bool PvdNotAssigned()
        {
            return marquee.State == DesktopState.PvdNotAssigned; 
        }

        private void SelectOfflineAction()
        {
            // The order sets priority. scanForeverWhileOffline forces an upload before any other
            // check, so even the battery check never runs when it is set. Each check that returns
            // true has already chosen its action.
            if(ScanForeverWhileOffline() || CancelPendingUploadNeeded() ||
                OfflineUploadNotAllowed() || UploadOverrideNeeded() || 
                DifferentOperationNeeded() || AvoidUploadsOnBatteryNeeded() )
            {
                return;
            }
            ScheduleUpload();
        }

        /// <summary>
        /// When the flag is set, an upload is scheduled no matter what, bypassing every later
        /// offline check.
        /// </summary>
        private bool ScanForeverWhileOffline()
        {
            if (config.GetConfigBool("scanForeverWhileOffline"))
            {
                ScheduleUpload();
                return true;
            }
            return false;
        }

        private bool OfflineUploadNotAllowed()
        {
            // The Policy null test comes first, and short-circuiting relies on that, because
            // RecentlyScanned and RecentlyUploaded read container.Policy.Configuration.
            if(container.Policy != null && !InPendingRegistration() && !ImageManagementOnlyPolicy() && !RecentlyScanned() &&
                !RecentlyUploaded() && !InUpload() && !InPendingBoot() && 
                !container.InStartup && !IsSnoozed() && !InBootSnooze() && UserIsIdle() && 
                !streamRequestWorker.NeedsStreaming)
            {
                // Every condition above must hold for an offline upload. If any one fails, the
                // pass reconnects instead.
                return false;    
            }
            ScheduleReconnect();
            return true;

        }

        private bool ImageManagementOnlyPolicy()
        {
            return !config.GetConfigBool("dataProtectionEnabled"); 
        }

        private bool SysreportNeeded()
        {
            // A token of 0 means no sysreport is requested. Because this check is first in the
            // online chain, a nonzero token pre-empts every other action.
            if (marquee.SysreportToken == 0)
            {
                return false;
            }
            nextAction = desktopService.SysreportOperation.CollectSysreportAction;
            intervalToWait = 0;
            return true;
        }

        private bool UploadOverrideNeeded()
        {
            // A server with no CVD (equal to PvdInfo.NullCvdInfo) also forces an upload, just like
            // a commit or a server-requested force upload.
            if (ShouldCommit() || ServerForceUploadNeeded() || !HasServerCvd())
            {
                ScheduleUpload();
                return true;
            }
            return false;
        }

        private bool DifferentOperationNeeded()
        {
            // The offline pass handles none of these work items, so it reconnects and leaves them
            // to the online pass.
            if(ContainerLore.NeedDayZero(container) || 
                ContainerLore.NeedResumeDownloadImage(container) ||
                ShouldDownloadImage() || 
                ContainerLore.NeedRestore(container) ||
                ContainerLore.OldServerMachineVersion(container) ||
                NeedsMigration() ||
                ContainerLore.NeedLayerRecording(container) )
            {
                ScheduleReconnect();
                return true;
            }
            return false;
        }

        private bool NeedsMigration()
        {
            if (!ContainerLore.NeedsMigration(container))
            {
                return false;
            }
            // A migration whose layers are already warmed up counts as not needed here.
            if (ContainerLore.LayersWarmupNeeded(container) &&
                AlreadyWarmedUp())
            {
                return false;
            }
            return true;
        }

        private bool ShouldDownloadImage()
        {
            // A pending image download is put off when the last upload is older than the
            // prioritize-upload threshold.
            return ContainerLore.NeedToDownloadImage(container) && !ShouldPrioritizeUpload();
        }

        private bool SelectOnline()
        {
            // The order is the priority. Sysreport comes first, then a missing policy, which must
            // precede the checks that read container.Policy.Configuration, then snooze and the
            // pending-reboot states. Resume checks come before their fresh-start forms. The wait
            // checks (boot snooze, upload interval, idleness, battery) come last.
            return SysreportNeeded() ||
                NoPolicyReconnectNeeded() ||
                SnoozeNeeded() ||
                PendingRebootStreamingNeeded() ||
                PendingRebootVerificationNeeded() ||
                PendingRebootNoOperationNeeded() ||
                StreamingNeeded() ||
                WaitForIgnitionNeeded() || 
                LayerRecordingNeeded() || 
                DayZeroNeeded() ||
                ResumeForceUploadNeeded() ||
                ForceUploadNeeded() ||
                RestoreNeeded() ||
                ResumeMigrationNeeded() ||
                MigrationNeeded() ||
                OldServerNeeded() ||
                ResumeDownloadImageNeeded() ||
                DownloadImageNeeded() ||
                SetDriverLibraryNeeded() ||
                ResumeUploadNeeded() ||
                ImmediateUploadNeeded() ||
                BootSnoozeNeeded() ||
                WaitForNextUploadIntervalNeeded() ||
                WaitForUserIdlenessNeeded() ||
                AvoidUploadsOnBatteryNeeded();
        }

        private bool AvoidUploadsOnBatteryNeeded()
        {
            // Both the config switch and actual battery power are required before uploads are
            // avoided.
            if(!config.GetConfigBool("avoidUploadOnBattery"))
            {
                return false;
            }

            if(!T.Self.IsUsingBatteryPower())
            {
                return false;
            }

            logger.DebugFormat("Device is using battery power, avoiding upload.");
            ScheduleReconnect();

            return true;
        }

        private bool ResumeForceUploadNeeded()
        {
            // An interrupted force upload is resumed only when it targets the same server CVD.
            // Otherwise ForceUploadNeeded, later in the chain, starts a new one.
            if (!ContainerLore.NeedForceUpload(container))
            {
                return false;
            }
            if (!InUpload())
            {
                return false;
            }
            if (!SameForceUpload())
            {
                return false;
            }
            nextAction = desktopService.UploadOperation.ResumeUpload;
            return true;
        }

        private bool SameForceUpload()
        {
            // No recorded force-upload target means nothing can match.
            if (marquee.LastServerCvdInfoForForceUpload == null)
            {
                return false;
            }
            if (!container.ServerCvd.PvdId.Equals(marquee.LastServerCvdInfoForForceUpload.PvdId ))
            {
                return false;
            }
            if (!container.ServerCvd.MachineVersion.Equals(marquee.LastServerCvdInfoForForceUpload.MachineVersion ))
            {
                return false;
            }
            // The final test compares the manifest uid for the current server machine version with
            // the signature recorded when the force upload began.
            return container.Gofer.GetMachineManifestUid(container.ServerCvd.MachineVersion).Equals(marquee.LastServerManifestSignatureForForceUpload);
        }

        private bool NoPolicyReconnectNeeded()
        {
            // A container with a policy passes through. Without one, later checks would
            // dereference a null Policy, so the pass reconnects and retries.
            if (container.Policy != null)
            {
                return false;
            }
            logger.DebugFormat("No policy, should reconnect and try again.");
            ScheduleReconnect();
            return true;
        }

        private void ScheduleUpload()
        {
            nextAction = desktopService.UploadOperation.StartUpload;
            intervalToWait = 0;
        }

        private void ScheduleReconnect()
        {
            // The wait comes from a configuration key chosen by the current server or desktop
            // state.
            ScheduleReconnect(GetScheduleReconnectInterval());
        }

        private string GetScheduleReconnectInterval()
        {
            // A rejected container wins over an unassigned PVD. When neither applies, the general
            // reconnectIntervalMs key is used.
            if(RejectedContainer())
            {
                return "rejectedContainerReconnectIntervalMs";
            }

            if (PvdNotAssigned())
            {
                return "pvdNotAssignedReconnectIntervalMs";
            }

            return "reconnectIntervalMs";
        }

        private bool RejectedContainer()
        {
            return marquee.LastConnectServerError == ServerError.RejectedContainer;
        }

        /// <summary>
        /// The argument is a configuration key name, not a number. Its long value is read and
        /// clamped to int.MaxValue.
        /// </summary>
        private void ScheduleReconnect(string intervalMs)
        {
            nextAction = connecteur.OnTimerReconnect;
            intervalToWait = SafeToInt(LongInterval(intervalMs));
        }

        private bool CancelPendingUploadNeeded()
        {
            // Only an upload in progress can be cancelled. While that upload is still inside the
            // pause window it is kept.
            if(!InUpload())
            {
                return false;
            }
            if (InPause())
            {
                return false;
            }
            logger.Debug("Canceling pending upload.");
            nextAction = desktopService.CancelTransferAndConnect;
            intervalToWait = 0;
            return true;
        }

        private bool InPause()
        {
            // The pause window is measured from the last scan. For example, if maxPauseIntervalMs
            // is 600000 and the last scan was 4 minutes ago, time remains and the upload is kept.
            return HaveTimeLeft(marquee.LastScanTicks, LongInterval("maxPauseIntervalMs"), "WaitingForMaxPauseInterval");
        }

        private bool RecentlyScanned()
        {
            // The scan and upload windows both use the policy's UploadChangesIntervalMs, measured
            // from different stamps.
            return HaveTimeLeft(marquee.LastScanTicks, container.Policy.Configuration.UploadChangesIntervalMs, "WaitingForNextScanInterval");
        }

        private bool RecentlyUploaded()
        {
            return HaveTimeLeft(marquee.LastUploadTicks, container.Policy.Configuration.UploadChangesIntervalMs, "WaitingForNextUploadInterval");
        }

        private long BootSnoozeInterval()
        {
            // With the random option on, the base snooze gets a per-process random extra.
            if(config.GetConfigBool("addRandomIntervalToBootSnooze"))
            {
                return BootSnoozeIntervalWithRandomAddition();
            }
            return LongInterval("bootSnoozeIntervalMs");
        }

        private long BootSnoozeIntervalWithRandomAddition()
        {
            // Random.Next(n) returns a value from 0 up to n minus 1. For example, with
            // bootSnoozeIntervalMs 60000, an upload interval of 300000 and a draw of 120000, the
            // snooze is 180000 ms.
            if (randomBootSnoozeAddition == 0)
            {
                var random = new Random();
                randomBootSnoozeAddition = random.Next(SafeToInt(container.Policy.Configuration.UploadChangesIntervalMs));
            }
            return LongInterval("bootSnoozeIntervalMs") + randomBootSnoozeAddition;
        }

        private bool InBootSnooze()
        {
            // Boot snooze is measured from service startup.
            return HaveTimeLeft(marquee.ServiceStartupTicks, BootSnoozeInterval(), "BootSnooze");
        }

        private bool HasServerCvd()
        {
            // Compares against the null CVD sentinel rather than checking for null.
            return !PvdInfo.NullCvdInfo.Equals(container.ServerCvd);
        }

        private bool IsSnoozed()
        {
            var nowTicks = T.Self.UtcNow().Ticks;
            // Inclusive comparison: a snooze that ends exactly now still counts as snoozed.
            return marquee.SnoozeUntilTicks >= nowTicks;
        }

        private bool SnoozeNeeded()
        {
            var nowTicks = T.Self.UtcNow().Ticks;
            // This matches IsSnoozed. A SnoozeUntilTicks equal to now is still a snooze, with a
            // wait of 0.
            if (marquee.SnoozeUntilTicks < nowTicks) 
            {
                return false;
            }
            nextAction = connecteur.OnTimerReconnect;
            // Ticks are converted to milliseconds by dividing by 10000. For example, a snooze
            // ending 50,000,000 ticks from now gives 5000 ms.
            intervalToWait = (int)((marquee.SnoozeUntilTicks - nowTicks) / 10000);
            logger.InfoFormat("Snoozing for another {0}", intervalToWait);
            return true;
        }

        private bool WaitForIgnitionNeeded()
        {
            // While the container is still starting up, the pass reconnects and waits instead of
            // starting work.
            if (!container.InStartup)
            {
                return false;
            }
            logger.DebugFormat("Wait for ignition");
            ScheduleReconnect();
            return true;
        }

        private bool LayerRecordingNeeded()
        {
            if (!ContainerLore.NeedLayerRecording(container))
            {
                return false;
            }
            // The branch depends on the server machine version. ImageVersionOne starts
            // pre-recording, version 1.1 goes to the post-first-upload path, and any other version
            // reconnects.
            if (container.ServerCvd.MachineVersion == PvdInfo.ImageVersionOne)
            {
                nextAction = desktopService.LayerRecordingOperation.PreLayerRecordingAction;
                return true;
            }
            var serverMachineTwo = new ImageVersion(1, 1);
            if (container.ServerCvd.MachineVersion == serverMachineTwo)
            {
                return LayerRecordingNeededAfterFirstUpload();
            }
            ScheduleReconnect();
            return true;
        }

        private bool LayerRecordingNeededAfterFirstUpload()
        {
            // A capture already in progress is finished by the post-recording action. Otherwise
            // recording is resumed.
            if (ContainerLore.CaptureInProgress(container))
            {
                nextAction = desktopService.LayerRecordingOperation.PostLayerRecordingAction;
                return true;
            }
            nextAction = desktopService.LayerRecordingOperation.ResumeRecordingAction;
            return true;
        }

        private bool DayZeroNeeded()
        {
            // Day zero is decided by T.Self here, not by ContainerLore, and it yields to
            // provisioning.
            if (!T.Self.NeedDayZero(container))
            {
                return false;
            }
            if (ContainerLore.NeedsProvisioning(container)) 
            {
                return false;
            }
            nextAction = NextDayZeroAction();
            return true;
        }

        private bool ForceUploadNeeded()
        {
            // Reached only when ResumeForceUploadNeeded declined, so this always starts a new
            // force upload.
            if (!ContainerLore.NeedForceUpload(container))
            {
                return false;
            }
            nextAction = desktopService.UploadOperation.StartUpload;
            return true;
        }

        private bool RestoreNeeded()
        {
            if (!ContainerLore.NeedRestore(container))
            {
                return false;
            }
            nextAction = NextRestoreAction();
            return true;
        }

        private bool PendingRebootVerificationNeeded()
        {
            if (!ContainerLore.NeedPendingRebootVerification())
            {
                return false;
            }
            nextAction = desktopService.CancelCommitAndConnect;
            return true;
        }
        private bool PendingRebootNoOperationNeeded()
        {
            // Any set PendingReboot bit stops work. The streaming and verification checks just
            // before this one take precedence over it.
            if ((marquee.State & DesktopState.PendingReboot) == 0)
            {
                return false;
            }
            nextAction = desktopService.NoOperationAction;
            return true;
        }

        private bool PendingRebootStreamingNeeded()
        {
            if (!ContainerLore.NeedPendingRebootStreaming())
            {
                return false;
            }
            nextAction = desktopService.RestoreOperation.PendingRebootStreamingAction;
            return true;
        }
        private bool StreamingNeeded()
        {
            if (!streamRequestWorker.NeedsStreaming)
            {
                return false;
            }
            // A changed PVD suppresses streaming. This check then returns false and the chain
            // continues.
            if (ContainerLore.PvdHasChanged(container))
            {
                return false;
            }
            // During startup with a pending RestoreUserData commit, streaming waits, and the pass
            // reconnects until ignition ends.
            if (container.InStartup) 
            {
                var nextCommitOperation = container.NextCommitOperation;
                if (nextCommitOperation == CommitOperation.RestoreUserData && nextCommitOperation.HasValue)
                {
                    logger.DebugFormat("Doing ignition for restore user data, not starting streaming yet.");
                    ScheduleReconnect();
                    return true;   
                }
            }
            nextAction = desktopService.RestoreOperation.StreamingAction;
            return true;

        }

        private Action NextDayZeroAction()
        {
            // A server that already has an image leads to day zero with a base-image download.
            // Otherwise day zero starts by uploading.
            if (ContainerLore.ServerHasImage(container))
            {
                return desktopService.DownloadImageOperation.DayZeroWithBiAction;
            }
            return desktopService.UploadOperation.StartDayZeroUpload;
        }

        private Action NextRestoreAction()
        {
            // Priority order: a rebase when an image download is pending, then restoring user
            // data, then a plain restore.
            if (ContainerLore.NeedToDownloadImage(container))
            {
                return desktopService.RestoreOperation.RebaseAction;
            }
            if (ContainerLore.NeedRestoreUserData(container))
            {
                return desktopService.RestoreOperation.RestoreUserDataAction;
            }
            return desktopService.RestoreOperation.RestoreAction;
        }

        private bool ResumeMigrationNeeded()
        {
            if (!ContainerLore.NeedResumeMigration(container))
            {
                return false;
            }
            // An overdue upload pre-empts the migration resume only when provisioning is not
            // needed.
            if (!ContainerLore.NeedsProvisioning(container) && ShouldPrioritizeUpload())
            {
                logger.InfoFormat("Should force upload, ignoring pending migration.");
                return false;
            }
            nextAction = desktopService.MigrationOperation.ResumeMigration;
            return true;
        }

        private bool MigrationNeeded()
        {
            if (!ContainerLore.NeedsMigration(container))
            {
                return false;
            }
            // The order matters. A commit or an overdue upload defers migration, then warm-up
            // state is checked, then disk space chooses between the two migration actions.
            if (container.ShouldCommit)
            {
                logger.InfoFormat("Should commit, ignoring pending migration.");
                return false;
            }
            if (!ContainerLore.NeedsProvisioning(container) && ShouldPrioritizeUpload())
            {
                logger.InfoFormat("Should force upload, ignoring pending migration.");
                return false;
            }

            // Already warmed up without provisioning means there is nothing to do, so the chain
            // continues. With provisioning, the pass only reconnects.
            if (ContainerLore.LayersWarmupNeeded(container) &&
                !ContainerLore.NeedsProvisioning(container) &&
                AlreadyWarmedUp())
            {
                return false;
            }

            if (ContainerLore.LayersWarmupNeeded(container) &&
                ContainerLore.NeedsProvisioning(container) &&
                AlreadyWarmedUp())
            {
                logger.InfoFormat("Finish download only for provisioning will just reconnect");
                ScheduleReconnect();
                return true;
            }

            if (NotEnoughDiskSpaceAndSameBI())
            {
                nextAction = desktopService.MigrationOperation.MigrationNotEnoughDiskSpaceAction;
            }
            else
            {
                nextAction = desktopService.MigrationOperation.MigrationAction;
            }
            return true;
        }

        private bool NotEnoughDiskSpaceAndSameBI()
        {
            // True only when the last download failed for lack of disk space, targeted the same
            // pending base image, and the drive named in the error still lacks the required size.
            if(marquee.LastDownloadServerError == null)
            {
                return false;
            }

            if(!marquee.LastDownloadServerError.ErrorCode.Equals(ServerError.Code.NotEnoughDiskSpace))
            {
                return false;
            }
            
            ImageIdentifier serverCvdBI = container.ServerCvd.PendingBaseImageIdentifier;
            ImageIdentifier lastFailedDownload = marquee.LastDownloadCvdInfo.PendingBaseImageIdentifier;

            if (serverCvdBI == null)
            {
                return false;                       
            }

            if(!serverCvdBI.Equals(lastFailedDownload))
            {
                return false;
            }

            // This cast depends on the NotEnoughDiskSpace code test above.
            var error = (NotEnoughDiskSpaceError)marquee.LastDownloadServerError;
            return !T.Self.HaveEnoughDiskSpace(error.DriveLetter, (long)error.RequiredSize);
        }

        private bool OldServerNeeded()
        {
            if (!ContainerLore.OldServerMachineVersion(container))
            {
                return false;
            }
            nextAction = NextOldServerAction();
            return true;
        }

        private Action NextOldServerAction()
        {
            // Resume only when the restored server CVD equals the current one (static
            // object.Equals) and an upload is in progress. Otherwise a new old-server upload
            // starts.
            if (Equals(container.RestoredServerCvd, container.ServerCvd) && InUpload())
            {
                return desktopService.UploadOperation.ResumeUpload;
            }
            return desktopService.UploadOperation.StartOldServerCvdUpload;
        }

        private bool ResumeUploadNeeded()
        {
            // A generic resume for any upload in progress. It sits after the specialised resume
            // checks so they take priority.
            if (!InUpload())
            {
                return false;
            }
            nextAction = desktopService.UploadOperation.ResumeUpload;
            return true;
        }

        private bool InPendingRegistration()
        {
            // Exact state equality, unlike the bit test used for PendingReboot.
            return marquee.State == DesktopState.PvdNotAssigned ||
                marquee.State == DesktopState.PvdPending;
        }

        private bool InUpload()
        {
            // Both an active upload type and an existing upload manifest are required.
            return marquee.CurrentUploadType != UploadType.None && 
                T.Self.GetManifestCatalog().UploadManifest != null;
        }

        private bool InPendingBoot()
        {
            return (marquee.State & DesktopState.PendingReboot) != 0;
        }

        private bool ShouldPrioritizeUpload()
        {
            // The threshold is the larger of forceUploadIntervalMs and the policy interval. For
            // example, with 86400000 and 3600000, an upload is overdue after 24 hours. A
            // LastUploadTicks of 0 makes the elapsed time the whole current tick count.
            long rFactor = Math.Max( LongInterval("forceUploadIntervalMs"),
                                    container.Policy.Configuration.UploadChangesIntervalMs );
            long interval = rFactor * TimeSpan.TicksPerMillisecond;
            long timeFromLastUpload = T.Self.UtcNow().Ticks - marquee.LastUploadTicks;
            return timeFromLastUpload > interval;
        }

        private bool LiveAppDeliveryMode()
        {
            return config.GetConfigBool("liveAppDeliverySupport");
        }
        /// <summary>
        /// Any long configuration value is read through this, not only intervals.
        /// </summary>
        private long LongInterval(String keyName)
        {
            return config.GetConfigLong(keyName);
        }

        private bool ResumeDownloadImageNeeded()
        {
            if (!ContainerLore.NeedResumeDownloadImage(container))
            {
                return false;
            }
            // An overdue upload beats resuming an in-progress base-image download.
            if (ShouldPrioritizeUpload())
            {
                logger.InfoFormat( "Should force upload, ignoring in progress base image download." );
                return false;
            }
            
            nextAction = desktopService.DownloadImageOperation.ResumeDownloadImageAction;
            return true;
        }
        private bool DownloadImageNeeded()
        {
            if (!ContainerLore.NeedToDownloadImage(container))
            {
                return false;
            }
            if (container.ShouldCommit)
            {
                logger.InfoFormat("Should commit, ignoring pending base image.");
                return false;
            }
            if (ShouldPrioritizeUpload())
            {
                logger.InfoFormat("Should force upload, ignoring pending base image.");
                return false;
            }
            // If the pending image and layers are already warmed up, there is nothing to download.
            if (ContainerLore.LayersWarmupNeeded(container) &&
                AlreadyWarmedUp())
            {
                return false;
            }
            // Live app delivery mode swaps the plain image download for its own action.
            if (LiveAppDeliveryMode())
            {
                nextAction = desktopService.LiveAppDeliveryOperation.LiveAppDeliveryAction;
                return true;
            }
            nextAction = desktopService.DownloadImageOperation.DownloadImageAction;
            return true;
        }

        private bool SetDriverLibraryNeeded()
        {
            if (!ContainerLore.DriverLibraryNeeded(container))
            { 
                return false; 
            }
            if (container.ShouldCommit)
            {
                logger.Info("Should commit, ignoring driver library flag");
                return false;
            }
            if (ShouldPrioritizeUpload())
            {
                logger.InfoFormat("Should force upload, ignoring set driver library.");
                return false;
            }
            // Any needed layer warm-up defers the driver library, whether or not it is already
            // warmed up.
            if (ContainerLore.LayersWarmupNeeded(container))
            {
                logger.InfoFormat("SetDriverLibrary with Layer Warmup, ignoring set driver library");
                return false;
            }
            nextAction = desktopService.SetDriverLibraryOperation.Start;
            return true;
        }

        private bool ImmediateUploadNeeded()
        {
            if (!UploadNowRequested())
            {
                return false;
            }
            nextAction = desktopService.UploadOperation.StartUpload;
            return true;
        }

        private bool UploadNowRequested()
        {
            logger.DebugFormat("ServerCvd.UploadNow {0} Marquee.UploadNowRequested {1}", container.ServerCvd.UploadNow, marquee.UploadNowRequested);
            // Either the server's flag or a locally recorded request triggers an immediate upload.
            return container.ServerCvd.UploadNow || marquee.UploadNowRequested;
        }

        private bool BootSnoozeNeeded()
        {
            // Waits out whatever boot-snooze time remains by reconnecting when it ends.
            return WaitForNextInterval(marquee.ServiceStartupTicks, BootSnoozeInterval(), "BootSnooze");
        }

        private bool ShouldCommit()
        {
            // A pending day zero overrides a commit request.
            if (ContainerLore.NeedDayZero(container))
            {
                return false;
            }
            return container.ShouldCommit;
        }

        private bool ServerForceUploadNeeded()
        {
            return ContainerLore.NeedForceUpload(container) && !ContainerLore.NeedDayZero(container);
        }

        private bool WaitForNextUploadIntervalNeeded()
        {
            // A commit skips the upload-interval wait, so the pass falls through to later checks
            // or the upload fallback.
            if (container.ShouldCommit) 
            {
                logger.DebugFormat( "Committing upload - not waiting for next interval." );
                return false;
            }
            return WaitForNextInterval(marquee.LastUploadTicks, container.Policy.Configuration.UploadChangesIntervalMs, "WaitingForNextUploadInterval");

        }

        private bool TimeWentBack(Int64 time)
        {
            Int64 nowTicks = T.Self.UtcNow().Ticks;            
            // A stamp equal to or later than now counts as the clock having gone back.
            if (time < nowTicks)
            {
                return false;
            }
            logger.InfoFormat( "It seems that time went back. Time: {0} Now: {1}", time, nowTicks );
            return true;
        }

        private bool HaveTimeLeft(Int64 lastTicks, Int64 interval, String description)
        {
            Int64 timeLeft = TimeLeftForNextInterval(lastTicks, interval, description);
            return timeLeft != 0;
        }

        /// <summary>
        /// Worked example: interval 300000 ms, last stamp 120 s ago. That is 1,200,000,000 ticks
        /// elapsed against a 3,000,000,000-tick window, so (3,000,000,000 − 1,200,000,000) / 10000
        /// gives 180000 ms left.
        /// </summary>
        private Int64 TimeLeftForNextInterval(Int64 lastTicks, Int64 interval, String description)
        {
            // A future stamp returns 0, so a clock moved backwards ends the wait instead of
            // stretching it.
            if (TimeWentBack(lastTicks))
            {
                return 0;
            } 
            Int64 nowTicks = T.Self.UtcNow().Ticks;            
            Int64 diffTicks = nowTicks - lastTicks;
            Int64 statusIntervalTicks = interval * TimeSpan.TicksPerMillisecond;
            Int64 timeLeft = (statusIntervalTicks - diffTicks) / TimeSpan.TicksPerMillisecond;
            logger.DebugFormat("TimeLeftForNextInterval {0}: Interval: {1} Last: {2} Now: {3} TimeLeft: {4}", description, interval, lastTicks, nowTicks, timeLeft);
            // Zero or negative time left means the interval has passed. Callers read 0 as no wait.
            if (timeLeft <= 0)
            {
                return 0;
            } 
            return timeLeft;
        }

        private bool WaitForNextInterval(Int64 lastTicks, Int64 interval, String description)
        {
            Int64 timeLeft = TimeLeftForNextInterval(lastTicks, interval, description); 
            if (timeLeft == 0)
            {
                return false;
            }
            // The wait is handled by reconnecting on a timer after the remaining milliseconds.
            nextAction = connecteur.OnTimerReconnect;
            intervalToWait = SafeToInt(timeLeft);
            return true;
        }

        private int SafeToInt(Int64 l)
        {
            // Only the upper bound is clamped. For example, 3,000,000,000 becomes 2,147,483,647.
            if (l > Int32.MaxValue) 
            {
                logger.WarnFormat("Truncing {0} to int.MaxValue", l);
                return Int32.MaxValue;
            }
            return (int)l;
        }

        private bool WaitForUserIdlenessNeeded()
        {
            // An overdue upload skips the idleness wait.
            if(ShouldPrioritizeUpload())
            {
                logger.DebugFormat("Skipping waiting for user idleness (PrioritizeUpload)");
                return false;
            }

            if(UserIsIdle())
            {
                return false;
            }
            // The idle-wait action is scheduled with an interval of 0.
            nextAction = desktopService.WaitForInputIdleAction;
            logger.InfoFormat("user is active, avoiding upload");
            return true;
        }

        private bool UserIsIdle()
        {
            return !T.Self.GetMotionDetector().IsActive();
        }

        private bool AlreadyWarmedUp()
        {
            // Warmed up means the stored base-layer id equals the pending base image's Guid and
            // the stored layer string equals the pending layers rendered by
            // ImageIdentifier.ToString.
            int currentBI = GetCurrentWarmedupImage();
            var currentLayers = GetCurrentWarmedUpLayers();
            return container.ServerCvd.PendingBaseImageIdentifier.Guid == currentBI &&
                ImageIdentifier.ToString(container.ServerCvd.PendingLayers) == currentLayers;
        }

        private string GetCurrentWarmedUpLayers()
        {
            return volatileConfiguration.GetStringValue("StoredWarmupAppLayers", "" );
        }

        private int GetCurrentWarmedupImage()
        {
            return volatileConfiguration.GetInt32Value("StoredWarmupBaseLayer", -1);
        }
    }
}
