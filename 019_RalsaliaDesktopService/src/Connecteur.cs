/*
 * Drives one connection attempt from the desktop service to its server and turns the result into
 * follow-up work. The constructor takes every collaborator from T.Self. Connect and
 * ExternalConnect run on a private queue thread, reached through EnqueueConnect and
 * EnqueueExternalConnect. They return early when the agent is already connected. Otherwise they
 * authenticate through the gofer, keep the result in the authInfo and serverStatus fields, and
 * pass it to a Finalize method. That method queues sync, upgrade, offline or state-change work on
 * the desktop service's main loop. Failed or pending attempts schedule a delayed action that
 * queues Connect again.
 */
using System;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class Connecteur : IConnecteur
    {
        /// <summary>
        /// Each collaborator is read once. Gofer and CharacteristicsFetcher are taken from the
        /// container here, so a later reassignment of those container properties is not seen by
        /// this instance.
        /// </summary>
        public Connecteur()
        {
            container = T.Self.GetContainer();
            gofer = container.Gofer;
            characteristicsFetcher = container.CharacteristicsFetcher;
            marquee = T.Self.GetMarquee();
            // This queue is separate from the main-loop queue used by EnqueueMainLoop.
            // Authentication runs on it, and its results are handed over to the main loop.
            connectingThread = T.Self.CreateQueueThread();
            agent = T.Self.GetAgent();
            notifier = T.Self.GetSafeNotifier();
            config = T.Self.GetConfiguration();
            desktopService = T.Self.GetDesktopService();
        }

        /// <summary>
        /// This is the entry point for EnqueueConnect and timer retries. It authenticates with null
        /// credentials and sets ShouldRefreshCvd, which ExternalConnect does not do.
        /// </summary>
        public void Connect()
        {
            if (HandleAgentAlreadyConnected())
                return;

            container.ShouldRefreshCvd = true;
            string username = null;
            string password = null;
            Connect(username, password);
            FinalizeConnect();
        }

        public void ExternalConnect(string username, string password)
        {
            if (HandleAgentAlreadyConnected())
                return;

            Connect(username, password);
            FinalizeExternalConnect();
        }

        /// <summary>
        /// This is the step shared by both entry points: cached characteristics, then the
        /// quit-event check, then authentication. The outcome is left in serverStatus and authInfo
        /// for the Finalize method the caller runs next on the same thread.
        /// </summary>
        void Connect(string username, string password)
        {
            ContainerCharacteristics containerCharacteristics = characteristicsFetcher.FetchCharacteristicsUseCached();
            T.Self.GetQuitEvent().CheckQuitEvent();

            string serverAddress = ServerAddress();
            LogBook.LogMajorInfo("Connecteur.Connect: Server {0}, ContainerId {1}, State {2}, Username {3}",
                                 serverAddress, containerCharacteristics.ContainerId, marquee.State, username);

            SafeAuthenticate(username, password, containerCharacteristics, serverAddress);
            LogBook.LogMajorInfo("Connecteur.OnConnected: status {0}", serverStatus);
            // The marquee receives every outcome, including success, as the last connect error.
            marquee.LastConnectServerError = serverStatus;
        }

        /// <summary>
        /// Only TimeoutException is caught here. Any other exception from Authenticate propagates
        /// out of Connect, so no Finalize method runs for that attempt.
        /// </summary>
        void SafeAuthenticate(string username, string password, ContainerCharacteristics characteristics,
                              string serverAddress)
        {
            try
            {
                gofer.Authenticate(characteristics, serverAddress, username, password, out authInfo, out serverStatus);
            }
            catch (TimeoutException e)
            {
                // This gives the Finalize methods a status for this attempt instead of the
                // previous attempt's value.
                serverStatus = ServerError.NetworkError;
                logger.WarnFormat("SafeAuthenticate callback timed out. Error {0}", e.Message);
            }
        }

        /// <summary>
        /// Used for connects that carry credentials: it first reports the gateway outcome to the
        /// notifier, then runs the same routing as FinalizeConnect. A GatewayAuthenticationRequired
        /// status therefore triggers both OnActivateFailure and the pending-authentication state
        /// change.
        /// </summary>
        void FinalizeExternalConnect()
        {
            if (serverStatus.ErrorCode == ServerError.Code.InProgress)
            {
                logger.Debug("Agent is authenticating, doing nothing (expecting agent to call us again when " +
                             "authentication is done)");
                return;
            }

            if (IsGatewayRelatedError(serverStatus))
            {
                logger.DebugFormat("Gateway authentication failed {0}", serverStatus);
                notifier.OnActivateFailure(serverStatus);
            }
            else
            {
                // Every status that is not gateway-related takes this branch, including
                // non-success ones, which then also reach OnConnectFailure through
                // FinalizeConnect.
                logger.Debug("No gateway authentication failure");
                notifier.OnActivateSuccess();

                // If we're reauthenticating after HiddenDirectlyWebAuthentication, 
                // we can leave AwaitingReauthentication state.
                EnqueueMainLoop(ResetStateMachineAfterConnectingToGateway);
            }

            FinalizeConnect();
        }

        /// <summary>
        /// Checks run in a fixed order, and in-progress, gateway, upgrade and already-authenticated
        /// statuses return before the IsSuccess check. None of them reach OnConnectFailure or
        /// OnConnectSuccess.
        /// </summary>
        void FinalizeConnect()
        {
            if (serverStatus.ErrorCode == ServerError.Code.InProgress)
            {
                logger.Debug("Agent is authenticating, doing nothing (expecting agent to call us again when " +
                             "authentication is done)");
                return;
            }

            if (serverStatus.ErrorCode == ServerError.Code.GatewayAuthenticationRequired)
            {
                // Copies the status into a local so the queued lambda uses this attempt's value
                // even if a later attempt reassigns serverStatus before the main loop runs it.
                ServerError threadSafeServerStatus = serverStatus;
                EnqueueMainLoop(() => OnGatewayAuthenticationRequired(threadSafeServerStatus));
                return;
            }

            if (serverStatus.ErrorCode == ServerError.Code.SoftwareVersionNeedUpgrade)
            {
                HandleNeedUpgrade();
                return;
            }

            if (serverStatus.ErrorCode == ServerError.Code.AlreadyAuthenticated)
            {
                logger.Debug("Already authenticated");
                // Sync starts without storing container or server ids, unlike OnConnectSuccess.
                EnqueueMainLoop(desktopService.StartSync);
                return;
            }

            if (!serverStatus.IsSuccess)
            {
                OnConnectFailure();
                return;
            }

            OnConnectSuccess();
        }

        /// <summary>
        /// Runs on the main loop. The user message is copied only for the GatewayAuthRequiredError
        /// subtype. A retry is scheduled with the regular reconnect interval.
        /// </summary>
        void OnGatewayAuthenticationRequired(ServerError status)
        {
            if (status is GatewayAuthRequiredError)
                marquee.AuthenticationUserMessage = (status as GatewayAuthRequiredError).authMessage;

            logger.Debug("Gateway authenticaion failed, change desktop state");
            UpdateState(DesktopState.PendingUserAuthentication_Gateway);
            ReconnectAfterInterval(Interval("reconnectIntervalMs"));
        }

        public void ResetStateMachineAfterConnectingToGateway()
        {
            logger.Debug("ResetStateMachineAfterConnectingToGateway");
            UpdateState(DesktopState.Idle);
        }

        void HandleNeedUpgrade()
        {
            logger.Info("HandleNeedUpgrade");
            // Upgrade is skipped when the state has the Restore or Migration flag, unless it
            // equals Restore|Migration|Initializing exactly. For example, Restore alone or
            // Restore|Initializing is skipped, while Restore|Migration|Initializing, or a state
            // with neither flag, queues SelfUpgradeAction.
            const DesktopState blockUpgradeState = DesktopState.Restore | DesktopState.Migration;
            const DesktopState safeCirculatingState = DesktopState.Restore | DesktopState.Migration | DesktopState.Initializing;
            if ((marquee.State & blockUpgradeState) != 0 && marquee.State != safeCirculatingState)
            {
                logger.InfoFormat("Not upgrading, because state is {0}", marquee.State);
                return;
            }

            EnqueueMainLoop(desktopService.SelfUpgradeAction);
        }

        /// <summary>
        /// The offline action goes to the main loop, and the next attempt is scheduled
        /// independently of it.
        /// </summary>
        void OnConnectFailure()
        {
            EnqueueMainLoop(desktopService.SelectNextActionOffline);
            ReconnectAfterInterval(GetFailureReconnectInterval(serverStatus));
        }

        /// <summary>
        /// RejectedContainer has its own interval key; every other failure uses
        /// reconnectIntervalMs.
        /// </summary>
        int GetFailureReconnectInterval(ServerError serverStatus)
        {
            return serverStatus.ErrorCode == ServerError.Code.RejectedContainer
                       ? Interval("rejectedContainerReconnectIntervalMs")
                       : Interval("reconnectIntervalMs");
        }

        /// <summary>
        /// Returns the integer configured under keyName, which callers pass to RunDelayedAction as
        /// the delay.
        /// </summary>
        int Interval(string keyName)
        {
            return config.GetConfigInt(keyName);
        }

        /// <summary>
        /// Both ids are stored on the connecting thread before StartSync is queued, so they are set
        /// by the time sync runs on the main loop.
        /// </summary>
        void OnConnectSuccess()
        {
            logger.InfoFormat("OnConnectSuccess ContainerId={0} ServerId={1}",
                              authInfo.ContainerId.Id, authInfo.ServerInfo.Id);
            characteristicsFetcher.SetContainerId(authInfo.ContainerId.Id);
            container.ConnectedServerId = authInfo.ServerInfo.Id;

            EnqueueMainLoop(desktopService.StartSync);
        }

        void UpdateState(DesktopState state)
        {
            logger.DebugFormat("Updating marquee state {0}", state);
            marquee.Update(state, null);
        }

        /// <summary>
        /// True for the explicit gateway-authentication-required code or for any status whose
        /// IsGatewayError is set.
        /// </summary>
        static bool IsGatewayRelatedError(ServerError status)
        {
            return status.ErrorCode == ServerError.Code.GatewayAuthenticationRequired
                   || status.IsGatewayError;
        }

        string ServerAddress()
        {
            return T.Self.GetServerAddress();
        }

        /// <summary>
        /// A true result tells the caller that StartSync is already queued and authentication must
        /// be skipped.
        /// </summary>
        bool HandleAgentAlreadyConnected()
        {
            if (agent.Connected)
            {
                logger.TraceFormat("Already connected, skipping connect");
                EnqueueMainLoop(desktopService.StartSync);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The delayed action calls OnTimerReconnect, which queues the parameterless Connect.
        /// Retries therefore never reuse credentials given to ExternalConnect.
        /// </summary>
        public void ReconnectAfterInterval(int interval)
        {
            desktopService.RunDelayedAction(interval, OnTimerReconnect);
        }

        public void OnTimerReconnect()
        {
            EnqueueConnect();
        }

        void EnqueueMainLoop(Action action)
        {
            desktopService.EnqueueAction(action);
        }

        public void EnqueueConnect()
        {
            // The method group binds to the parameterless Connect overload, the only one that fits
            // Action.
            connectingThread.EnqueueAction(Connect);
        }

        public void EnqueueExternalConnect(string username, string password)
        {
            // The lambda captures the credentials, and they stay held until the queue thread runs
            // it.
            connectingThread.EnqueueAction(() => ExternalConnect(username, password));
        }

        IContainer container;
        IMarquee marquee;
        IQueueThread connectingThread;
        IAgent agent;
        IGofer gofer;
        INotifier notifier;
        IContainerCharacteristicsFetcher characteristicsFetcher;
        IConfiguration config;
        IDesktopService desktopService;
        /// <summary>
        /// Set by the latest Authenticate call and read only by OnConnectSuccess.
        /// </summary>
        AuthenticationInfo authInfo;
        /// <summary>
        /// Shared between Connect and both Finalize methods on the connecting thread; the gateway
        /// lambda copies it before queueing.
        /// </summary>
        ServerError serverStatus;
        readonly ILogger logger = LogFactory.GetLogger(typeof(Connecteur));
    }
}
