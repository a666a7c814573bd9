/*
 * Runs a desktop service as a single queue of actions: the constructor creates the queue and
 * enqueues FirstAction, and SafeLoop then takes one action at a time and runs it until a queued
 * action sets the stop flag. FirstAction builds the collaborators, checks for a leftover pivot
 * file and asks the connecteur to connect. Agent events and public entry points such as UploadNow,
 * Snooze and OnWakeup either enqueue more actions, call the connecteur or schedule a reconnect
 * through the one shared timer. Exceptions thrown by an action are turned by SafeLoopOnce into
 * event log entries, cancelled or paused transfers, delayed reconnects or restarts.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Most fields are assigned only in CreateGlobalObjects, which runs inside FirstAction off the
    /// queue, so they stay null until that first action has run and members that use them must not
    /// be reached before it.
    /// </summary>
    public class DesktopService : IDesktopService, IDesktopServiceActions
    {
        private Ralsalia.Agent.IAgent agent;
        private readonly ISafeQueue<Action> operationQueue;

        private Ralsalia.Desktop.Tee.IConnecteur connecteur;

        /// <summary>
        /// Set to true only by the lambdas queued in EnqueueStop and EnqueueShutdown; SafeLoop
        /// tests it after each action, so the loop ends right after the action that sets it.
        /// </summary>
        private volatile bool stopped;
        /// <summary>
        /// Set by RebuildLocalCache when the agent is offline, cleared by a successful
        /// UpdateServerPvd, and consumed by HandleLocalCacheRebuildRequest when the server update
        /// fails.
        /// </summary>
        private bool rebuildCalledWhileNotConnected;

        private ISteadyState steady;
        /// <summary>
        /// Holds the one pending delayed action; RunDelayedAction cancels it before setting a new
        /// one, so a later schedule replaces an earlier one instead of adding to it.
        /// </summary>
        private Timer timer;
        private INotifierThread notifierThread;
        private IContainer container;
        private IPathLore paths;
        private IWin32FileSystem win32FileSystem;
        private IMarquee marquee;
        private IConfiguration config;
        private ISwanSong swanSong;
        private IMotionDetector motionDetector;
        private IEventLogger eventLogger;
        /// <summary>
        /// These operation objects are assigned once in CreateGlobalObjects and have private
        /// setters, so outside code can read them but not swap them.
        /// </summary>
        public IDownloadImageOperation DownloadImageOperation { get; private set; }
        public Ralsalia.Desktop.Tee.IMigrationOperation MigrationOperation { get; private set; }
        public Ralsalia.Desktop.Tee.IRestoreOperation RestoreOperation { get; private set; }
        public IUploadOperation UploadOperation { get; private set; }
        public Ralsalia.Desktop.Common.ISysreportOperation SysreportOperation { get; private set; }
        public ISetDriverLibraryOperation SetDriverLibraryOperation { get; private set; }
        public ILayerRecordingOperation LayerRecordingOperation { get; private set; }
        public ILiveAppDeliveryOperation LiveAppDeliveryOperation { get; private set; }

        private readonly Ralsalia.Common.Logger.ILogger logger = LogFactory.GetLogger(typeof(DesktopService));

        /// <summary>
        /// Only the queue is built here; all other setup is queued as FirstAction, so it runs when
        /// SafeLoop dequeues it and its exceptions pass through SafeLoopOnce's handlers or
        /// SafeLoop's catch-all.
        /// </summary>
        public DesktopService()
        {
            operationQueue = T.Self.CreateActionQueue();
            EnqueueAction(FirstAction);
        }

        /// <summary>
        /// The order matters: the default policy copy must happen before CreateGlobalObjects
        /// creates the container, CheckPivotBoot needs paths, win32FileSystem, container and
        /// swanSong from CreateGlobalObjects, and EnqueueConnect needs the connecteur, so it comes
        /// last.
        /// </summary>
        public void FirstAction()
        {
            T.Self.CreateDesktopServiceSingletons();
            // This runs before the config field is set, which works because IsRunningAsCocatoMode
            // reads the configuration itself rather than through that field.
            PlaceDefaultPolicyInDataDirBeforeContainerInitializesIfNeeded();
            CreateGlobalObjects();
            PerformPortingActions();
            CheckPivotBoot();
            T.Self.UnloadAllMirageHives();
            T.Self.IgniteInBackground();
            EnqueueConnect();
        }

        private void PerformPortingActions()
        {
            T.Self.FixPoliciesSymbolicLink();
        }

        /// <summary>
        /// With no pivot file nothing happens; if the file is there and container.AfterBoot is true
        /// the process ends through MalfunctionExit with the path in the message, otherwise a
        /// NeedSystemBoot restart is requested.
        /// </summary>
        private void CheckPivotBoot()
        {
            if (win32FileSystem.FileExists(paths.GetPath(SpecialPath.PivotFilePath)))
            {
                if (container.AfterBoot)
                {
                    T.Self.MalfunctionExit(
                        String.Format("{0} found at startup after boot!",
                            paths.GetPath(SpecialPath.PivotFilePath)));
                }
                else
                {
                    NormalRestart(RebootRequestType.NeedSystemBoot);
                }
            }
        }

        public void NormalRestart(RebootRequestType rebootRequestType)
        {
            swanSong.NormalRestart(rebootRequestType);
        }

        /// <summary>
        /// paths must be set before CreateAgent, which reads the agent work directory from it, and
        /// agent and steady must exist before the operations below take or subscribe to them.
        /// Creation calls whose result is not stored are made only for their effect.
        /// </summary>
        private void CreateGlobalObjects()
        {
            paths = T.Self.GetPathLore();
            eventLogger = T.Self.GetEventLogger();
            win32FileSystem = T.Self.GetWin32FileSystem();
            marquee = T.Self.GetMarquee();
            swanSong = T.Self.CreateSwanSong();
            config = T.Self.GetConfiguration();
            motionDetector = T.Self.CreateMotionDetector();
            T.Self.CreateThrottler();
            container = T.Self.CreateContainer();
            T.Self.CreateRegistryPrep();
            T.Self.CreateManifestCatalog();
            T.Self.CreatePersistentVssSolidifier();
            T.Self.CreateLocalManifestMolder();
            T.Self.CreateUploadManifestMolder();
            T.Self.CreateRestoreManifestMolder();
            T.Self.CreateDownloadImageManifestMolder();
            T.Self.CreateMigrationManifestMolder();
            T.Self.CreateDriverLibraryManifestMolder();
            T.Self.CreateLicenseBoard();
            CreateAgent();
            steady = T.Self.CreateSteadyState();
            SysreportOperation = T.Self.CreateSysreportOperation(this, steady, container);
            // Both agent and SysreportOperation must already exist here; moving either creation
            // below this line would fail with a null reference.
            agent.CollectSysreportCall += SysreportOperation.OnCollectSysreport;
            notifierThread = T.Self.CreateNotifierThread();
            connecteur = T.Self.CreateConnecteur();
            UploadOperation = T.Self.CreateUploadOperation(this, steady, container);
            DownloadImageOperation = T.Self.CreateDownloadImageOperation(this, steady, container);
            MigrationOperation = T.Self.CreateMigrationOperation(this, steady, container);
            RestoreOperation = T.Self.CreateRestoreOperation(this, steady, container);
            SetDriverLibraryOperation = T.Self.CreateSetDriverLibraryOperation();
            LayerRecordingOperation = T.Self.CreateLayerRecordingOperation();
            LiveAppDeliveryOperation = T.Self.CreateLiveAppDeliveryOperation();
        }

        private void CreateAgent()
        {
            // The rebuild callback is passed in as a lambda; OnRebuildLocalCache only marks a
            // light scan and enqueues the rebuild, so the rebuild itself runs on the loop.
            agent = T.Self.CreateAgent(paths.GetPath(SpecialPath.AgentWorkDir), (sender, e) => OnRebuildLocalCache(sender, e));
            agent.WakeupCall += new EventHandler<WakeupArgs>(OnWakeup);
            agent.RestartCall += new EventHandler(OnRestart);
            agent.NetworkDisconnect += new EventHandler(OnDisconnect);
        }

        /// <summary>
        /// Each pass runs one queued action and then the optional forced collection. Leaving the
        /// loop normally stops the notifier and runs ShutdownService; any exception SafeLoopOnce
        /// does not catch, or one thrown during shutdown, ends the process through MalfunctionExit
        /// with the formatted exception.
        /// </summary>
        public void SafeLoop()
        {
            try
            {
                while (!stopped)
                {
                    SafeLoopOnce();
                    SafeForceGarbageCollectionIfNeeded();
                }
                notifierThread.Stop();
                ShutdownService();
            }
            catch (Exception unexpected)
            {
                var exceptionString = ExceptionUtils.ExceptionToString(unexpected);
                T.Self.MalfunctionExit(exceptionString);
            }
        }

        /// <summary>
        /// Sets the quit event first and then aborts container and steady with false, where
        /// ShutdownService passes true, marks a light scan for the next start and waits 2000 ms
        /// before returning. RestartDesktopService calls it just before exiting.
        /// </summary>
        public void UncleanShutDown()
        {
            T.Self.GetQuitEvent().SetQuitEvent();
            container.Abort(false);
            notifierThread.FailStop();
            container.MarkLightScan();
            steady.Abort(false);
            swanSong.Abort();
            T.Self.Sleep(2000);
        }

        /// <summary>
        /// The quit event is raised at once, but stopped only changes when the queued lambda is
        /// dequeued, so actions queued ahead of it are still taken off the queue first.
        /// </summary>
        public void EnqueueStop()
        {
            T.Self.GetQuitEvent().SetQuitEvent();
            EnqueueAction(() =>
                          { stopped = true; });
        }

        /// <summary>
        /// The cleanup is queued ahead of the stop flag so that it runs on the loop before SafeLoop
        /// ends and shuts the service down.
        /// </summary>
        public void EnqueueShutdown(ShutdownType shutdownType)
        {
            T.Self.GetQuitEvent().SetQuitEvent();
            EnqueueAction(() => ShutdownCleanup(shutdownType));
            EnqueueAction(() => { stopped = true; });
        }

        /// <summary>
        /// EnqueueShutdown has already raised the quit event, so the running thread is first
        /// excluded from both quit events to let the shutdown actions finish, and the exclusion is
        /// lifted afterwards.
        /// </summary>
        private void ShutdownCleanup(ShutdownType shutdownType)
        {
            IgnoreQuitEvents();

            T.Self.GetDeltaMCRepellant().CancelValidationTimer();
            T.Self.RunShutdownActions(marquee.PendingBootCommitOperation, shutdownType);

            ResetIgnoreQuitEvents();
        }

        private void ResetIgnoreQuitEvents()
        {
            T.Self.GetQuitEvent().ResetIgnoreQuitEvent();
            T.Self.GetRegistryQuitEvent().ResetIgnoreQuitEvent();
        }

        private void IgnoreQuitEvents()
        {
            // The id is that of the thread running ShutdownCleanup, which is the thread that took
            // the action off the queue.
            var threadId = T.Self.GetManagedThreadId();
            T.Self.GetQuitEvent().IgnoreQuitEventForThread(threadId);
            T.Self.GetRegistryQuitEvent().IgnoreQuitEventForThread(threadId);
        }
        /// <summary>
        /// A failure here is only logged as a warning, so a collection or configuration error never
        /// ends the loop.
        /// </summary>
        private void SafeForceGarbageCollectionIfNeeded()
        {
            try
            {
                ForceGarbageCollectionIfNeeded();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to force garbage collection, error: {0}", e.Message);
            }
        }
        /// <summary>
        /// Catch clauses are tried in order. VssWrapperException and PreCommitValidationException
        /// are passed to methods that take a DesktopServiceException, so they derive from it and
        /// must stay above the general DesktopServiceException clause; C# rejects a catch placed
        /// after one for its base type. Any exception not listed escapes to SafeLoop.
        /// </summary>
        private void SafeLoopOnce()
        {
            try
            {
                LoopOnce();
            }
            catch (QuitEventException)
            {
                // The quit event is swallowed here; whether the loop stops still depends only on
                // the stopped flag.
                logger.Info("Caught quit event, doing nothing");
            }
            catch (GoferException ex)
            {
                HandleGoferException(ex);
            }
            catch (PreCommitValidationException validationException)
            {
                HandleValidationException(validationException);
            }
            catch (VssWrapperException vex)
            {
                if (vex.IsNonFatal)
                {
                    // Non-fatal VSS failures are logged at Information level instead of Warning;
                    // both branches cancel the transfer and reconnect after vssFailureIntervalMs.
                    HandleInformationalFailure(vex, Interval("vssFailureIntervalMs"));
                }
                else
                {
                    HandleFailure(vex, Interval("vssFailureIntervalMs"));
                }
            }
            catch (ShimActionRequiredException shimActionRequiredEx)
            {
                HandleShimActionRequired(shimActionRequiredEx);
            }
            catch (ShimException shimEx)
            {
                HandleShimException(shimEx);
            }
            catch (CancelException)
            {
                // A CancelException cancels the transfer and schedules a reconnect after
                // reconnectIntervalMs.
                HandleSnooze();
            }
            catch (DesktopServiceException ex)
            {
                HandleFailure(ex, Interval("failureIntervalMs"));
            }
            catch (RebootRequiredException rebootEx)
            {
                HandleRebootRequired(rebootEx);
            }
        }

        /// <summary>
        /// Checked after every action, so when forceGarbageCollection is true GC.Collect runs once
        /// per dequeued action.
        /// </summary>
        private void ForceGarbageCollectionIfNeeded()
        {
            if (config.GetConfigBool("forceGarbageCollection"))
            {
                logger.DebugFormat("Forcing garbage collection...");
                GC.Collect();
                logger.DebugFormat("Garbage collection completed.");
            }
        }

        /// <summary>
        /// Returns the configured integer for the key as is; the callers use these values as
        /// millisecond delays for RunDelayedAction.
        /// </summary>
        private int Interval(string keyName)
        {
            return config.GetConfigInt(keyName);
        }

        /// <summary>
        /// Branches are checked in order. A Suspended error during an upload pauses the transfer,
        /// keeping its progress, and connects at once. An immediately retryable error cancels and
        /// connects at once. ThresholdExceeded marks the server throttle and reconnects after
        /// serverFailureRetryIntervalMs, and anything else uses the same delay without the mark. A
        /// Suspended error outside an upload therefore falls through to the later branches.
        /// </summary>
        private void HandleGoferException(GoferException exception)
        {
            if ((exception.Status.ErrorCode == ServerError.Code.Suspended) && InUpload())
            {
                logger.DebugFormat("Pause transfer after GoferException {0}", exception);
                PauseTransferAndConnect();
            }

            else if (exception.ImmediateRetryable)
            {
                logger.DebugFormat("Immediate Retrying after GoferException {0}", exception);
                CancelTransferAndConnect();
            }

            else if (exception.Status.ErrorCode == ServerError.Code.ThresholdExceeded)
            {
                logger.DebugFormat("Threshold exceeded - will retry later", exception);
                // StartSync clears this flag again at the next connected sync.
                marquee.WasThrottledByServer = true;
                CancelTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
            }
            else
            {
                logger.DebugFormat("Later Retrying after GoferException {0}", exception);
                CancelTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
            }
        }

        /// <summary>
        /// Both conditions must hold: an upload type other than None and an upload manifest that is
        /// present.
        /// </summary>
        private bool InUpload()
        {
            return (marquee.CurrentUploadType != UploadType.None) && (T.Self.GetManifestCatalog().UploadManifest != null);
        }

        /// <summary>
        /// The transfer is always cancelled and a warning logged; the exception then decides
        /// between a restart of its own reboot type and a retry after uploadBlockedIntervalMs.
        /// </summary>
        private void HandleShimActionRequired(ShimActionRequiredException ex)
        {
            steady.CancelTransfer(CancelSource.Undefined);
            LogEvent(EventLogEntryType.Warning, ex);

            if (ex.rebootRequired)
            {
                swanSong.NormalRestart(ex.rebootType);
            }
            else
            {
                RunDelayedAction("uploadBlockedIntervalMs", connecteur.OnTimerReconnect);
            }
        }

        private void HandleRebootRequired(RebootRequiredException ex)
        {
            logger.DebugFormat("Handle reboot required exception with {0} reboot type, message: {1}", ex.RebootType, ex.Message);
            swanSong.NormalRestart(ex.RebootType);
        }

        /// <summary>
        /// The logged message includes InnerException.Message, so a ShimException reaching this
        /// handler is expected to carry an inner exception.
        /// </summary>
        private void HandleShimException(ShimException ex)
        {
            steady.CancelTransfer(CancelSource.Undefined);
            LogEvent(EventLogEntryType.Warning, ex.Major, ex.Minor,
                     string.Format("{0} ({1})", ex.Message, ex.InnerException.Message));
            RunDelayedAction("failureIntervalMs", connecteur.OnTimerReconnect);
        }

        private void HandleSnooze()
        {
            steady.CancelTransfer(CancelSource.Undefined);
            RunDelayedAction("reconnectIntervalMs", connecteur.OnTimerReconnect);
        }

        /// <summary>
        /// A log capsule is created and the agent is told to abort the current download, with the
        /// pending image from ServerCvd. The abort result only goes to a logging callback, and the
        /// normal failure path then cancels the transfer and reconnects after failureIntervalMs.
        /// </summary>
        private void HandleValidationException(PreCommitValidationException validationException)
        {
            logger.InfoFormat("HandleValidationException {0}", validationException.Message);

            T.Self.CreateLogCapsule();

            agent.AbortDownload(marquee.CurrentDownloadType, CreateEndPointImageInfo(container.ServerCvd),
                                validationException.Message, OnAbortDownloadIgnore);

            HandleFailure(validationException, Interval("failureIntervalMs"));
        }

        /// <summary>
        /// Builds the image description from the pending base image, the pending layers and the
        /// machine version of the given PvdInfo.
        /// </summary>
        private static EndPointImageInfo CreateEndPointImageInfo(PvdInfo pvdInfo)
        {
            return new EndPointImageInfo(
                pvdInfo.PendingBaseImageIdentifier,
                pvdInfo.PendingLayers,
                pvdInfo.MachineVersion);
        }

        private void OnAbortDownloadIgnore(ServerError error)
        {
            logger.InfoFormat("OnAbortDownloadIgnore error = {0}", error);
        }

        /// <summary>
        /// Exceptions from the action are not caught here; SafeLoopOnce handles them.
        /// </summary>
        public void LoopOnce()
        {
            var action = operationQueue.Dequeue();
            logger.InfoFormat("Dequeue Action: <{0}>", action.Method.Name);
            action();
        }

        private void RunDelayedAction(string intervalKey, Action function)
        {
            RunDelayedAction(Interval(intervalKey), function);
        }

        /// <summary>
        /// Any earlier timer is cancelled first. For example, if OnDisconnect schedules a reconnect
        /// after shortReconnectIntervalMs and a failure then schedules one after failureIntervalMs,
        /// only the second reconnect remains scheduled.
        /// </summary>
        public void RunDelayedAction(int interval, Action function)
        {
            logger.InfoFormat("Setting timer for {0} in {1} ms", function.Method.Name, interval);

            T.Self.CancelTimer(timer);
            timer = T.Self.SetTimer(interval, function);
        }

        /// <summary>
        /// CheckQuitEvent may throw, which SafeLoopOnce swallows. The method stops early when an
        /// operation is in progress, when the agent is offline or when the server update fails;
        /// UpdateServerPvd has already scheduled a reconnect in that last case. Only after all of
        /// these checks does it pick the next online action.
        /// </summary>
        public void StartSync()
        {
            LogState("StartSync");
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.SendSavedEvents();

            if (OperationInProgress())
            {
                logger.InfoFormat("StartSync: desktop has an operation in progress ({0}), skipping.", marquee.State);
                return;
            }

            // System sleep is allowed only once no operation is known to be in progress.
            T.Self.AllowSystemSleep();

            if (!agent.Connected)
            {
                logger.InfoFormat("StartSync: desktop is not connected, skipping.");
                return;
            }

            marquee.WasThrottledByServer = false;

            if (!UpdateServerPvd())
            {
                return;
            }
            container.ShouldRefreshCvd = false;
            T.Self.Call(SelectNextActionOnline);
        }

        /// <summary>
        /// Acts only if a rebuild was requested while offline, and clears the flag first, so each
        /// such request leads to one index over an empty local store.
        /// </summary>
        private void HandleLocalCacheRebuildRequest()
        {
            if (!rebuildCalledWhileNotConnected)
            {
                return;
            }

            rebuildCalledWhileNotConnected = false;
            logger.DebugFormat("Setting empty BR local cache.");
            T.Self.GetAgentLocalFilesCacheIndexer().InitiateIndexOnCache(T.Self.CreateEmptyLocalStore());
        }

        /// <summary>
        /// Any state not in this list counts as busy. For example, Idle or Suspended gives false,
        /// and any other DesktopState value gives true, so a newly added state is treated as an
        /// operation in progress unless it is listed here.
        /// </summary>
        private bool OperationInProgress()
        {
            return (marquee.PendingRebootInvariantState != DesktopState.Idle) &&
            (marquee.PendingRebootInvariantState != DesktopState.PvdNotAssigned) &&
                    (marquee.PendingRebootInvariantState != DesktopState.Malfunction) &&
                    (marquee.PendingRebootInvariantState != DesktopState.PendingUserAuthentication) &&
                    (marquee.PendingRebootInvariantState != DesktopState.PvdPending) &&
                    (marquee.PendingRebootInvariantState != DesktopState.PendingUpgrade) &&
                    (marquee.PendingRebootInvariantState != DesktopState.Suspended);
        }

        /// <summary>
        /// The desktop state is updated from the status before success is checked, so failure codes
        /// such as Suspended or PendingRemoval still change the state. On failure a pending rebuild
        /// request is handled and a reconnect is scheduled; on success the pending rebuild flag is
        /// dropped and a policy change is applied.
        /// </summary>
        private bool UpdateServerPvd()
        {
            var status = container.UpdateServerPvd();
            UpdateDesktopState(status);
            if (!status.IsSuccess)
            {
                HandleLocalCacheRebuildRequest();
                RunDelayedAction(GetReconnectingIntervalByState(status), connecteur.OnTimerReconnect);
                return false;
            }
            rebuildCalledWhileNotConnected = false;

            // Equals is called on the local identifier, so LocalCvd.PolicyIdentifier must not be
            // null here.
            if (!container.LocalCvd.PolicyIdentifier.Equals(container.ServerCvd.PolicyIdentifier))
            {
                HandleChangedPolicyId(container.ServerCvd.PolicyIdentifier);
            }
            return true;
        }

        /// <summary>
        /// An unassigned PVD uses its own reconnect key; every other failure uses
        /// reconnectIntervalMs.
        /// </summary>
        private int GetReconnectingIntervalByState(ServerError status)
        {
            if (status.IsPvdNotAssigned)
            {
                return Interval("pvdNotAssignedReconnectIntervalMs");
            }
            return Interval("reconnectIntervalMs");
        }

        /// <summary>
        /// The data directory areas are created before the new identifier is stored and the local
        /// PVD saved. The transfer is then cancelled and a light scan marked, and logging and
        /// notification settings are reloaded last.
        /// </summary>
        private void HandleChangedPolicyId(PolicyIdentifier newPolicyIdentifier)
        {
            logger.InfoFormat("Policy ID changed to {0}", newPolicyIdentifier);
            T.Self.CreateDataDirAreas();
            container.LocalCvd.PolicyIdentifier = newPolicyIdentifier;
            steady.CancelTransfer(CancelSource.Undefined);
            container.MarkLightScan();
            container.SaveLocalPvd();

            T.Self.ReconfigureLogging();
            T.Self.UpdateNotificationPersistentConfiguration();
        }

        /// <summary>
        /// Every LogEvent overload ends in eventLogger.Log; a missing minor code becomes
        /// MinorCode.NONE and a missing message an empty string.
        /// </summary>
        public void LogEvent(EventLogEntryType level, EventCodes.MajorCode majorCode)
        {
            LogEvent(level, majorCode, "");
        }

        public void LogEvent(EventLogEntryType level, EventCodes.MajorCode majorCode, string message)
        {
            LogEvent(level, majorCode, EventCodes.MinorCode.NONE, message);
        }

        private void LogEvent(EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message)
        {
            eventLogger.Log(level, majorCode, minorCode, message);
        }

        /// <summary>
        /// Uses the exception's own major and minor codes along with its message.
        /// </summary>
        private void LogEvent(EventLogEntryType level, DesktopServiceException ex)
        {
            eventLogger.Log(level, ex.Major, ex.Minor, ex.Message);
        }

        public void SelectNextActionOnline()
        {
            SelectNextAction(true);
        }

        public void SelectNextActionOffline()
        {
            SelectNextAction(false);
        }

        /// <summary>
        /// Uses the same busy guard as StartSync, then asks for an action and a delay. With a delay
        /// of 0 the action runs inline inside the current queued action; with, say, 5000 it goes to
        /// RunDelayedAction and replaces any pending timer.
        /// </summary>
        private void SelectNextAction(bool isOnlineAction)
        {
            if (OperationInProgress())
            {
                logger.InfoFormat("SelectNextAction: desktop has an operation in progress ({0}), skipping.", marquee.State);
                return;
            }
            T.Self.AllowSystemSleep();

            int interval;
            Action action;
            if (isOnlineAction)
            {
                action = T.Self.SelectNextActionOnline(out interval);
            }
            else
            {
                action = T.Self.SelectNextActionOffline(out interval);
            }

            // Delegate equality compares target and method, so this matches any delegate for
            // connecteur.OnTimerReconnect; the frequent reconnect choice is logged only at trace
            // level.
            if (action == connecteur.OnTimerReconnect)
            {
                logger.TraceFormat("DesktopService.NextAction: {0}, Interval: {1}", ActionDescription(action), interval);
            }
            else
            {
                LogBook.LogMajorInfo("DesktopService.NextAction: {0}, Interval: {1}", ActionDescription(action), interval);
            }

            if (interval == 0)
            {
                action();
            }
            else
            {

                RunDelayedAction(interval, action);
            }
        }

        /// <summary>
        /// Reads a.Target, so it expects a delegate bound to an instance method; a static method's
        /// delegate has a null Target.
        /// </summary>
        private static string ActionDescription(Action a)
        {
            return string.Format("{0}.{1}", a.Target.GetType().Name, a.Method.Name);
        }

        /// <summary>
        /// This and HandleInformationalFailure differ only in the event log level: both cancel the
        /// transfer and schedule a reconnect after the given interval.
        /// </summary>
        private void HandleFailure(DesktopServiceException ex, int interval)
        {
            LogEvent(EventLogEntryType.Warning, ex);
            steady.CancelTransfer(CancelSource.Undefined);
            RunDelayedAction(interval, connecteur.OnTimerReconnect);
        }

        private void HandleInformationalFailure(DesktopServiceException ex, int interval)
        {
            LogEvent(EventLogEntryType.Information, ex);
            steady.CancelTransfer(CancelSource.Undefined);
            RunDelayedAction(interval, connecteur.OnTimerReconnect);
        }

        /// <summary>
        /// No transfer is cancelled here; only a reconnect after shortReconnectIntervalMs is
        /// scheduled, replacing any pending timer.
        /// </summary>
        public void OnDisconnect(object sender, EventArgs e)
        {
            LogBook.LogMajorInfo("DesktopService.OnDisconnect");
            RunDelayedAction("shortReconnectIntervalMs", connecteur.OnTimerReconnect);
        }

        /// <summary>
        /// The transfer is paused rather than cancelled and a connect is enqueued before the forced
        /// restart is requested.
        /// </summary>
        public void OnRestart(object sender, EventArgs e)
        {
            LogBook.LogMajorInfo("DesktopService.OnRestart");
            PauseTransferAndConnect();
            swanSong.ForcedRestart();
        }

        private void UpdateState(DesktopState state)
        {
            logger.DebugFormat("Updating marquee state {0}", state);
            marquee.Update(state, null);
        }

        /// <summary>
        /// The cast assumes the agent always passes RebuildCacheArgs; any other EventArgs throws
        /// InvalidCastException. The light scan is marked right away on the caller's side, while
        /// the rebuild is queued for the loop.
        /// </summary>
        public void OnRebuildLocalCache(object sender, EventArgs eventArgs)
        {
            logger.Info("OnRebuildLocalCache");
            var rebuildArgs = (RebuildCacheArgs)eventArgs;
            if (rebuildArgs.NeedToStartLightScan)
            {
                container.MarkLightScan();
            }
            EnqueueAction(RebuildLocalCache);
        }

        /// <summary>
        /// When Suspended, the index is started at once over an empty local store. Otherwise an
        /// offline agent only records the request for UpdateServerPvd to act on, and UploadNow is
        /// still called in both cases.
        /// </summary>
        public void RebuildLocalCache()
        {
            logger.Info("RebuildLocalCache");

            if (marquee.State == DesktopState.Suspended)
            {
                logger.DebugFormat("Suspended, setting empty BR local cache.");
                T.Self.GetAgentLocalFilesCacheIndexer().InitiateIndexOnCache(T.Self.CreateEmptyLocalStore());
            }
            else
            {
                if (!agent.Connected)
                {
                    logger.DebugFormat("Disconnected, saving RebuildLocalCache request.");
                    rebuildCalledWhileNotConnected = true;
                }
                UploadNow();
            }
        }

        /// <summary>
        /// Clearing the snooze first keeps the wake-up connect from being held back by an earlier
        /// snooze.
        /// </summary>
        public void OnWakeup(object sender, WakeupArgs e)
        {
            LogBook.LogMajorInfo("DesktopState.OnWakeup");
            CancelSnooze();
            notifierThread.ForceUpdateCharacteristics();
            EnqueueConnect();
        }

        private void CancelSnooze()
        {
            marquee.SnoozeUntilTicks = 0;
        }

        /// <summary>
        /// The request flag is set even when the state is not Idle, so it stays recorded in the
        /// marquee, but a connect is enqueued only when the state is Idle. This checks
        /// marquee.State, whereas OperationInProgress checks PendingRebootInvariantState.
        /// </summary>
        public void UploadNow()
        {
            CancelSnooze();
            marquee.UploadNowRequested = true;
            if (marquee.State != DesktopState.Idle)
            {
                logger.InfoFormat("State is {0}, ignoring UploadNow request", marquee.State);
                return;
            }
            EnqueueConnect();
        }

        /// <summary>
        /// The snooze end is computed in long ticks because TicksPerMillisecond is a long. For
        /// example, snoozeMs 60000 adds 60000 × 10000 = 600,000,000 ticks, that is 60 seconds after
        /// now. The transfer is cancelled with SnoozeUserAction as the source, the snooze is
        /// reported to the agent and a connect is enqueued.
        /// </summary>
        public void Snooze(int snoozeMs, string username)
        {
            var now = T.Self.UtcNow();
            T.Self.CreatePerformanceCapsuleInBackground();
            marquee.SnoozeUntilTicks = now.Ticks + snoozeMs * TimeSpan.TicksPerMillisecond;
            marquee.CancelTransfer(CancelSource.SnoozeUserAction);
            agent.ReportSnooze(username, snoozeMs);
            EnqueueConnect();
        }

        public void EnqueueAction(Action action)
        {
            logger.InfoFormat("Enqueue Action: <{0}>", action.Method.Name);
            operationQueue.Enqueue(action);
        }

        /// <summary>
        /// True for a failed user authentication, a branch reflector retry status or an exceeded
        /// threshold, and false for any other status.
        /// </summary>
        public static bool ShouldRetryLater(ServerError status)
        {
            return (status.ErrorCode == ServerError.Code.UserAuthenticationFailed) ||
                    (status.IsBranchReflectorRetryStatus) ||
                    (status.ErrorCode == ServerError.Code.ThresholdExceeded);
        }

        public void EnqueueRebootMachine()
        {
            EnqueueAction(RebootMachine);
        }

        public void RebootMachine()
        {
            swanSong.NormalRestart(RebootRequestType.NeedSystemBoot);
        }

        /// <summary>
        /// Unlike the pause variants, the cancel variants clear RestoredServerCvd before
        /// cancelling. The variants without an interval enqueue a connect at once, while those with
        /// one schedule a reconnect through the timer.
        /// </summary>
        public void CancelTransferAndConnect()
        {
            container.RestoredServerCvd = null;
            steady.CancelTransfer(CancelSource.Undefined);
            EnqueueConnect();
        }

        public void PauseTransferAndConnect()
        {
            steady.PauseTransfer();
            EnqueueConnect();
        }
        public void PauseTransferAndConnect(int interval)
        {
            steady.PauseTransfer();
            RunDelayedAction(interval, connecteur.OnTimerReconnect);
        }

        public void CancelTransferAndConnect(int interval)
        {
            container.RestoredServerCvd = null;
            steady.CancelTransfer(CancelSource.Undefined);
            RunDelayedAction(interval, connecteur.OnTimerReconnect);
        }

        /// <summary>
        /// ConnectFailure is treated like Success and sets Idle. Codes not listed leave the state
        /// unchanged, and every authentication or removal case also releases the snapshot objects.
        /// PendingRemoval also resets layer recording, commit flags and the last snapshot time, and
        /// PendingUserAuthentication casts the status, so that code must come as a
        /// PendingAuthenticationError.
        /// </summary>
        private void UpdateDesktopState(ServerError status)
        {
            DesktopState pendingRebootVolitileState;

            switch (status.ErrorCode)
            {
                case ServerError.Code.Success:
                case ServerError.Code.ConnectFailure:
                    pendingRebootVolitileState = DesktopState.Idle;
                    break;

                case ServerError.Code.UserAuthenticationFailed:
                    pendingRebootVolitileState = DesktopState.PvdPending;
                    steady.ReleaseSnapshotObjects();
                    break;

                case ServerError.Code.PendingRemoval:
                    pendingRebootVolitileState = DesktopState.PvdNotAssigned;
                    marquee.RecordingLayer = false;
                    container.CleanCommitFlags();
                    marquee.LastUploadSnapshotTicks = 0;
                    steady.ReleaseSnapshotObjects();
                    break;

                case ServerError.Code.Suspended:
                    pendingRebootVolitileState = DesktopState.Suspended;
                    break;

                case ServerError.Code.PendingUserAuthentication:
                    pendingRebootVolitileState = DesktopState.PendingUserAuthentication;
                    marquee.AuthenticationUserMessage = ((PendingAuthenticationError)status).UserMessage;
                    steady.ReleaseSnapshotObjects();
                    break;

                case ServerError.Code.StorageCorrupted:
                    pendingRebootVolitileState = DesktopState.Malfunction;
                    break;

                case ServerError.Code.SoftwareVersionRejected:
                    pendingRebootVolitileState = DesktopState.PendingUpgrade;
                    break;

                default:
                    return;
            }

            UpdateState(pendingRebootVolitileState);
        }

        public void LogState(string action, ServerError error)
        {
            LogState(String.Format("{0} - {1}", action, error));
        }

        /// <summary>
        /// Writes the connection flag, the marquee state and both CVDs next to the given label, for
        /// tracing state at each step.
        /// </summary>
        public void LogState(string action)
        {
            logger.InfoFormat("{0} (Connected: {1} State: {2} LocalCvd: {3} ServerCvd: {4}",
                action, agent.Connected, marquee.State, container.LocalCvd, container.ServerCvd
                );
        }

        /// <summary>
        /// Passes true to container and steady, where UncleanShutDown passes false, and also shuts
        /// down the agent and the desktop statistics.
        /// </summary>
        private void ShutdownService()
        {
            logger.Info("ShutdownService");
            container.Abort(true);
            agent.Shutdown();
            steady.Abort(true);
            swanSong.Abort();
            T.Self.GetDesktopStatistics().Shutdown();
            logger.Info("ShutdownService finished");
        }

        public void OnInputIdle()
        {
            logger.InfoFormat("OnInputIdle");
            EnqueueConnect();
        }

        /// <summary>
        /// In Cocato capture mode this returns without doing anything, so none of the many callers
        /// here starts a connect.
        /// </summary>
        private void EnqueueConnect()
        {
            if (IsRunningAsCocatoMode())
            {
                return;
            }

            connecteur.EnqueueConnect();
        }

        /// <summary>
        /// During startup only a retry is scheduled; otherwise the upgrade is started and a retry
        /// is scheduled as well. Each retry enqueues this action again, so it repeats every
        /// shutdownRetryIntervalMs until the quit event check at the top throws.
        /// </summary>
        public void SelfUpgradeAction()
        {
            T.Self.GetQuitEvent().CheckQuitEvent();
            logger.InfoFormat("Invalid software version, invoking self upgrade.");
            UpdateState(DesktopState.PendingUpgrade);
            if (container.InStartup)
            {
                logger.InfoFormat("During ignition, not upgrading yet (setting timer).");
                RunDelayedAction("shutdownRetryIntervalMs", OnTimerRetrySelfUpgrade);
            }
            else
            {
                T.Self.SelfUpgrade();
                RunDelayedAction("shutdownRetryIntervalMs", OnTimerRetrySelfUpgrade);
            }
        }

        public void OnTimerRetrySelfUpgrade()
        {
            EnqueueAction(SelfUpgradeAction);
        }

        public void OnLogin()
        {
            steady.OnLogin();
        }

        /// <summary>
        /// Once input goes idle, OnInputIdle enqueues a connect.
        /// </summary>
        public void WaitForInputIdleAction()
        {
            motionDetector.RegisterOnInputIdle(OnInputIdle);
        }

        /// <summary>
        /// The pending boot, any requested restart and the validation timer are all cancelled
        /// before the cancel event is logged and a connect is enqueued.
        /// </summary>
        public void CancelCommitAndConnect()
        {
            steady.CancelPendingBoot();
            swanSong.CancelRestart();
            T.Self.GetDeltaMCRepellant().CancelValidationTimer();
            LogCancelCommitEvent();
            EnqueueConnect();
        }

        private void LogCancelCommitEvent()
        {
            eventLogger.LogOperationProgress(EventLogEntryType.SuccessAudit, EventCodes.MinorCode.CLIENT_PROGRESS_CANCELLING_COMMIT_AND_CONNECTING, "");
        }

        public void FinishRestore()
        {
            RestoreOperation.FinishRestore();
        }

        public void FinishRestoreUserData()
        {
            LogState("FinishRestoreUserData");
            RestoreOperation.FinishRestoreUserData();
        }

        public void FinishRebase()
        {
            LogState("FinishRebase");
            RestoreOperation.FinishRebase();
        }

        /// <summary>
        /// Left empty on purpose, as a valid action that does nothing when it is chosen or queued.
        /// </summary>
        public void NoOperationAction()
        {
        }

        /// <summary>
        /// After the unclean shutdown and its 2000 ms wait, the process exits with code 1.
        /// </summary>
        public void RestartDesktopService()
        {
            UncleanShutDown();
            T.Self.EnvironmentExit(1);
        }

        /// <summary>
        /// Only a fixed message is logged; the credentials go straight to the connecteur.
        /// </summary>
        public void ExternalAuthenticate(string username, string password)
        {
            logger.Debug("ExternalAuthenticate Use account information for gateway authentication");
            connecteur.EnqueueExternalConnect(username, password);
        }

        /// <summary>
        /// Reads the configuration on every call instead of using the config field, which is why it
        /// also works before CreateGlobalObjects has run.
        /// </summary>
        private static bool IsRunningAsCocatoMode()
        {
            return T.Self.GetConfiguration().GetConfigBool("RunningAsCocatoCaptureTool");
        }

        private void PlaceDefaultPolicyInDataDirBeforeContainerInitializesIfNeeded()
        {
            if (IsRunningAsCocatoMode())
            {
                T.Self.CopyDefaultPolicyToDataDir();
            }
        }
    }
}
