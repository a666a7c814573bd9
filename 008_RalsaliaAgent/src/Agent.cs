/*
 * Implements the client side of a request/response protocol between this agent and a remote
 * server, together with local bookkeeping for configuration, caches and shutdown. Each public
 * operation forwards to the current AgentState object, and the State-prefixed methods carry out
 * the network work. A request takes a fresh id from GetNextId, registers a response handler in
 * pendingRequests and is then sent on remoteServer. Server replies arrive through the On*,
 * OpenStream, XmitStreamBlock and XmitComplete methods, which find the handler by id, pass the
 * status through FixResultStatus and complete the handler. A disconnect fails every pending
 * handler with NetworkError. Ids of requests that closed with an error stay in ClosedRequests for
 * a short window, so a late message for them gets the close status back instead of an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Agent.Handlers;
using Ralsalia.Agent.Streaming;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.WakeOnLan;
using Ralsalia.Net;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Dedup;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;
using IFileSystem = Ralsalia.Common.FileSystem.IFileSystem;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Main agent class.
    ///
    /// Threading:
    /// We do NOT spawn any thread from the Agent itself - we handle incoming requests with the thread provided and
    /// process the request in place.
    ///
    /// Disconnects will cause the pending requests to be handled properly.
    /// </summary>
    public class Agent : IAgent, IAgentStateTarget, Ralsalia.Net.Client.IRemoteAgent, IRequestHandlerEnvironment
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (Agent));
        /// <summary>
        /// Separate logger under the name "StatLogger". It receives the periodic counter dumps
        /// scheduled in the constructor and the final dump written in StateShutdown.
        /// </summary>
        private static readonly ILogger statLogger = LogFactory.GetLogger("StatLogger");

        /// <summary>
        /// Returned by XmitBlockSize whenever the "netBlockSize" setting is not configured.
        /// </summary>
        public const int DefaultNetBlockSize = 16384;
        /// <summary>
        /// Passed as the share argument to MathUtils.GetPercentageShare together with the chunk
        /// cache MaxSize in StateBuildOfflineCache. Files larger than the result are left out of
        /// the offline cache.
        /// </summary>
        private const int DefaultChunkStoreCacheLimitThreshold = 50;
        /// <summary>
        /// Folder name that the constructor passes to CreateChunkStoreCache.
        /// </summary>
        public const string CacheFolder = "cache";

        /// <summary>
        /// Maps request id to the handler waiting for the server's reply. Entries are added by
        /// RegisterResponseHandler, ServerAuthenticate and PrepareGetManifestHandler. They are
        /// removed when a reply completes them, when sending fails, or all at once in
        /// HandleDisconnect.
        /// </summary>
        private readonly IDictionary<long, IResponseHandler> pendingRequests;
        /// <summary>
        /// Ids of requests unregistered with a failure status, each kept until its expiry time.
        /// HandleBadRequestId uses it to answer late server messages for those ids with the
        /// original close status.
        /// </summary>
        private readonly ClosedRequests closedRequests;
        private readonly IPersistentConfigEnvironmentProvider configProvider;
        private readonly IAgentEnvironment agentEnvironment;
        private readonly INetEnvironment netEnvironment;
        private readonly IChunkStoreCache chunkCache;
        /// <summary>
        /// Receives this agent as its Agent property in the constructor. GetAgentInfo,
        /// ShouldBranchReflectorFeedOnLocalFiles and GetDownloadFileCreator read its Active flag.
        /// </summary>
        private readonly IBranchReflector branchReflectorServer;
        private readonly INetShaper netShaper;
        /// <summary>
        /// Not readonly because OnConfigurationAvailable replaces it with a freshly built manager
        /// after every accepted server configuration.
        /// </summary>
        private IPeerCacheAgentManager peerCacheAgentManager;
        /// <summary>
        /// Volatile because StateDownloadFile and EstimateDownloadTime read it without a lock while
        /// downloads set and clear it. It is set only for downloads whose image type is not
        /// FileRestore, and cleared by MarkDownloadComplete for the same types.
        /// </summary>
        private volatile IDownloadController activeDownloadController;
        /// <summary>
        /// Only one manifest upload is tracked at a time. OnProgressUpdate and OnUploadComplete
        /// talk to this instance, HandleDisconnect sends it NetworkError, and OnUploadComplete sets
        /// it back to null.
        /// </summary>
        private UploadController uploadController;
        /// <summary>
        /// Null whenever no connection is attached. Most readers take lock(this) and copy it into a
        /// local, so a disconnect during the call does not null the reference they are using.
        /// </summary>
        private IRemoteServerChannel remoteServer;
        private EndPoint localEndPoint;
        /// <summary>
        /// Incremented with Interlocked in GetNextId, so the first id handed out is 1. It is never
        /// reset, so ids stay unique across reconnects for the lifetime of this agent.
        /// </summary>
        private long runningId;
        private Signature lastUploadedManifestId;
        /// <summary>
        /// Incremented with Interlocked in StateShutdown so that only the first shutdown request
        /// runs the shutdown steps.
        /// </summary>
        private int shutdownCounter;
        /// <summary>
        /// Guards only the State swap in ChangeState. StateAuthenticate and HandleDisconnect call
        /// ChangeState while holding lock(this), so any new code must take lock(this) before
        /// padlock and never the other way round.
        /// </summary>
        private readonly object padlock = new object();
        private readonly Dictionary<StateType, AgentState> statesRepository;
        /// <summary>
        /// Caller's callback for the current manifest upload. UploadController is given the private
        /// two-argument UploadCompleteCallback instead, and that method reads this field when the
        /// upload finishes.
        /// </summary>
        private Action<ServerError, ImageVersion> uploadCompletionCallback;
        /// <summary>
        /// Set only by OnConnectVersionMisMatch when the connector supplies an upgrade channel.
        /// While it is non-null, StateReportEvent routes events through it, and
        /// StateDownloadInstaller always uses it.
        /// </summary>
        private UpgradeAgent upgradeAgent;
        /// <summary>
        /// Host of the current session, or of a version-mismatch upgrade session. While it is
        /// non-null, StateAuthenticate will not open a new connection and tears down the existing
        /// one first.
        /// </summary>
        private string serverHost;

        private readonly IPeerCacheUtils peerCacheUtils;
        private readonly IBranchReflectorSubtransactionKeeper reflectorTransactionKeeper;

        /// <summary>
        /// All four events are raised synchronously on the thread that triggered them: Wakeup,
        /// CollectSysReport, HandleDisconnect and Restart respectively.
        /// </summary>
        public event EventHandler<WakeupArgs> WakeupCall;
        public event EventHandler<CollectSysreportArgs> CollectSysreportCall;
        public event EventHandler NetworkDisconnect;
        public event EventHandler RestartCall;

        /// <summary>
        /// Order matters here. agentEnvironment must be assigned before CreateBranchCastingAgent
        /// reads it, and InitStateMachine must fill the repository before State is looked up. The
        /// stats interval "logStatsInterval" defaults to 600000 and is narrowed to int for
        /// ScheduleLog.
        /// </summary>
        public Agent(IPersistentConfigEnvironmentProvider configProvider, IAgentEnvironment agentEnvironment)
        {
            // log the statistics
            var logFreq = ConfigEnvironment.GetConfigNumericLong("logStatsInterval", 600000L);
            statLogger.InfoFormat("Statistics period set to {0}", logFreq);
            StatManager<CounterNames>.Instance.ScheduleLog(statLogger, (int)logFreq);

            pendingRequests = new SyncDictionary<long, IResponseHandler>();
            closedRequests = new ClosedRequests();
            this.configProvider = configProvider;
            this.agentEnvironment = agentEnvironment;
            netEnvironment = agentEnvironment.NetEnvironment;
            chunkCache = agentEnvironment.CreateChunkStoreCache(CacheFolder);
            peerCacheAgentManager = CreateBranchCastingAgent();
            branchReflectorServer = agentEnvironment.BranchReflector;
            // Gives the reflector a back-reference to this agent. This happens before the state
            // machine exists, so the reflector must not call into the agent during this
            // assignment.
            branchReflectorServer.Agent = this;

            statesRepository = new Dictionary<StateType, AgentState>();
            InitStateMachine();
            // The agent always starts Disconnected. The dictionary indexer would throw
            // KeyNotFoundException if InitStateMachine had not run first.
            State = statesRepository[StateType.Disconnected];

            peerCacheUtils = agentEnvironment.PeerCacheUtils;
            netShaper = agentEnvironment.NetShaper;
            reflectorTransactionKeeper = agentEnvironment.CreateBranchReflectorSubtransactionKeeper();
        }

        /// <summary>
        /// Creates exactly one state object per StateType, each bound to this agent. ChangeState
        /// compares states by reference, so callers must obtain states through GetAgentState rather
        /// than creating new ones.
        /// </summary>
        private void InitStateMachine()
        {
            statesRepository.Add(StateType.Disconnected, new DisconnectedAgentState(this));
            statesRepository.Add(StateType.Connected, new ConnectedAgentState(this));
            statesRepository.Add(StateType.Restoring, new RestoringAgentState(this));
            statesRepository.Add(StateType.Downloading, new DownloadingAgentState(this));
            statesRepository.Add(StateType.Uploading, new UploadingAgentState(this));
            statesRepository.Add(StateType.RestoringDownload, new RestoringDownloadAgentState(this));
            statesRepository.Add(StateType.RestoringUpload, new RestoringUploadAgentState(this));
            statesRepository.Add(StateType.Authenticating, new AuthenticatingAgentState(this));
        }

        /// <summary>
        /// Reads "branchReflectorsList". The value "auto" wraps the environment's manager in
        /// AutoDiscoveryAgentWrapper with SyncReflectorList, so reflectors are fetched from the
        /// server. Any other value is a semicolon-separated host list: "a;;b" gives ["a","b"]
        /// because empty entries are dropped, and an empty string gives an empty list. Startup runs
        /// in both cases, and the method runs again after each configuration update.
        /// </summary>
        private IPeerCacheAgentManager CreateBranchCastingAgent()
        {
            IPeerCacheAgentManager agent = agentEnvironment.PeerCacheAgentManager;
            string brList = ConfigEnvironment.GetConfigString("branchReflectorsList", "");
            if ("auto".Equals(brList))
            {
                agent = new AutoDiscoveryAgentWrapper(agent, SyncReflectorList);
            }
            else
            {
                string[] brHosts = brList.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                agent.UpdateActiveReflectors(PeerCacheStaticUtils.ToReflectorInfos(brHosts));
            }
            // Startup is called on the returned object in both branches, so the wrapper or the
            // plain manager is always started before the agent uses it.
            agent.Startup();
            return agent;
        }

        /// <summary>
        /// Uses the dictionary indexer, so a StateType that InitStateMachine did not register
        /// throws KeyNotFoundException.
        /// </summary>
        public AgentState GetAgentState(StateType type)
        {
            return statesRepository[type];
        }

        public AgentState State { get; private set; }

        /// <summary>
        /// Both conditions must hold: the state reports connected and a channel is attached. A
        /// Connected-type state with a detached channel therefore counts as not connected.
        /// </summary>
        public bool Connected { get { return State.Connected && remoteServer != null; } }

        public bool External { get; private set; }

        /// <summary>
        /// True only when a reflector exists, is active, and "branchReflectorsUseLocalFiles" is not
        /// turned off; that setting defaults to true.
        /// </summary>
        public bool ShouldBranchReflectorFeedOnLocalFiles
        {
            get
            {
                return branchReflectorServer != null && branchReflectorServer.Active &&
                       ConfigEnvironment.GetConfigBool("branchReflectorsUseLocalFiles", true);
            }
        }

        /// <summary>
        /// Returns the previous state after a switch. If newState is the same instance as the
        /// current state, nothing changes and the current state is returned, which is then
        /// identical to newState.
        /// </summary>
        public virtual AgentState ChangeState(AgentState newState)
        {
            AgentState old;
            lock (padlock)
            {
                if (ReferenceEquals(State, newState))
                {
                    logger.DebugFormat("Keeping agent state {0}", State);
                    return State;
                }
                logger.DebugFormat("Changing agent state {0} -> {1}", State, newState);
                old = State;
                State = newState;
            }
            return old;
        }

        /// <summary>
        /// Passes null credentials, so the token store account is left as it is and only the client
        /// id is refreshed.
        /// </summary>
        public void Authenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost)
        {
            Authenticate(characteristics, callback, serverHost, null, null);
        }

        /// <summary>
        /// Sets the client id in the token store before dispatching to the state, because the token
        /// is also needed in later communication. The account is replaced only when both username
        /// and password are non-null; passing just one of them leaves the stored account unchanged.
        /// </summary>
        public void Authenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost,
                                 string username, string password)
        {
            if (characteristics.MachineInventory != null && characteristics.MachineInventory.OsProductId != null)
            {
                logger.TraceFormat("Authenticate OsProductId = {0}", characteristics.MachineInventory.OsProductId);
			}
			else
			{
                logger.TraceFormat("Authenticate OsProductId is absent");
			}
			//We will need this token in the communication as well and we don't want to calculate it twice.
			String hardwareId = ContainerCharacteristicsUtils.GetHardwareIdFrom(characteristics);
			String biosId = ContainerCharacteristicsUtils.GetBiosFrom(characteristics);
			// The client id joins the hardware id and the BIOS id with a dash. For example, "H1"
			// and "B2" become "H1-B2".
			netEnvironment.AuthenTokenStore.SetClientId(string.Format("{0}-{1}", hardwareId, biosId));
            if (username != null && password != null)
            {
                netEnvironment.AuthenTokenStore.SetAccount(username, password);
            }
            State.Authenticate(characteristics, callback, serverHost);
        }

        public void Activate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, Action<ServerError> callback)
        {
            State.Activate(localUserSid, activationUser, activationPassword, autoCreate, callback);
        }

        public void NeedsWebAccessActivation(string sid, Action<ServerError, WebAccessActivationInfo> callback)
        {
            State.NeedsWebAccessActivation(sid, callback);
        }

        /// <summary>
        /// Takes a snapshot of remoteServer under lock(this) and fails fast with NetworkError when
        /// there is no connection. It then registers a handler and sends; the reply is completed in
        /// OnActivate. If sending throws a non-fatal exception, the handler is removed and the
        /// caller gets InternalError. An exception thrown by that callback is logged, not
        /// propagated.
        /// </summary>
        public void StateActivate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, Action<ServerError> callback)
        {
            IRemoteServerChannel server;
            lock (this)
            {
                if (remoteServer == null)
                {
                    logger.Trace("Received Activate request - but connection is lost");
                    callback(ServerError.NetworkError);
                    return;
                }
                server = remoteServer;
            }

            long requestId = GetNextId();
            logger.DebugFormat(
                "Received Activate: request-id={0}, localUserSid={1}, activationUser={2}, autoCreate={3}",
                requestId, localUserSid, activationUser, autoCreate);

            try
            {
                // RegisterResponseHandler returns false when the connection dropped after the
                // snapshot. In that case it has already completed the handler with NetworkError,
                // so the caller's callback has run and this method only returns.
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler(callback))) return;
                server.Activate(requestId, localUserSid, activationUser, activationPassword, autoCreate);
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown with a plain throw, which keeps the original
                // stack, before any cleanup.
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Error(string.Format("Error processing Activate request-id {0}.", requestId), e);
                pendingRequests.Remove(requestId);
                try
                {
                    callback(ServerError.InternalError);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke.", ae);
                }
            }
        }

        /// <summary>
        /// Has no snapshot step. The disconnected case is detected only by RegisterResponseHandler,
        /// which completes the handler with NetworkError. The reply arrives in
        /// OnWebAccessActivationInfo.
        /// </summary>
        public void StateNeedsWebAccessActivation(string sid, Action<ServerError, WebAccessActivationInfo> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat(
                "Received NeedsWebAccessActivation: request-id={0}, sid={1}",
                requestId, sid);

            try
            {
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler<WebAccessActivationInfo>(callback))) return;
                remoteServer.NeedsWebAccessActivation(requestId, sid);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Error(string.Format("Error processing NeedsWebAccessActivation request-id {0}.", requestId), e);
                pendingRequests.Remove(requestId);
                try
                {
                    callback(ServerError.InternalError, null);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke.", ae);
                }
            }
        }

        public void DownloadInstaller(IFileStream outStream, Action<ServerError> completionCallback)
        {
            State.DownloadInstaller(outStream, completionCallback);
        }

        /// <summary>
        /// Works only through upgradeAgent, which exists after a version-mismatch connect in
        /// OnConnectVersionMisMatch.
        /// </summary>
        public void StateDownloadInstaller(IFileStream outStream, Action<ServerError> completionCallback)
        {
            logger.DebugFormat("Received DownloadInstaller request");
            upgradeAgent.DownloadInstaller(outStream, completionCallback);
        }

        /// <summary>
        /// Handles three cases. Already connected to the same host: AlreadyAuthenticated. Any
        /// session host recorded (another host, or the same host not yet connected): disconnect and
        /// report NetworkError. Otherwise a new connection is opened. Example: connected to "a", a
        /// call for "b" disconnects and fails; because HandleDisconnect clears serverHost, the next
        /// call for "b" connects.
        /// </summary>
        public void StateAuthenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback,
                                      string serverHost)
        {
            if (Connected && serverHost.Equals(this.serverHost))
            {
                callback(new ServerError(ServerError.Code.AlreadyAuthenticated), null);
                return;
            }
            // Reaching this branch also covers a host kept by OnConnectVersionMisMatch, so the
            // first Authenticate after an upgrade mismatch tears that session down and returns
            // NetworkError.
            if (null != this.serverHost)
            {
                StateDisconnect();
                callback(ServerError.NetworkError, null);
                return;
            }

            // The request id is taken before connecting so the same id is used for the
            // Authenticate message sent once the connection succeeds.
            long requestId = GetNextId();
            logger.DebugFormat("Received Authenticate: request-id={0}.", requestId);

            try
            {
                // Failure delegate that routes a version mismatch or connect failure to
                // OnConnectVersionMisMatch, together with the temporary upgrade agent created for
                // this attempt.
                OnUpgradeAgentConnection connectFailure = null;
                {
                    // Clears any upgrade agent from an earlier attempt. A new one is kept only if
                    // this attempt's mismatch supplies an upgrade channel.
                    upgradeAgent = null;
                    var tmpUpgradeAgent = new UpgradeAgent(characteristics);
                    lock(this)
                    {
                        // The state becomes Authenticating under lock(this) before the connector
                        // is started, so calls made while connecting go through the authenticating
                        // state.
                        ChangeState(GetAgentState(StateType.Authenticating));

                        // With no channel, connects asynchronously and returns. OnConnectSuccess
                        // then sends the Authenticate message, and HandleDisconnect is registered
                        // as the disconnect handler for the new channel. When a channel is already
                        // attached, the message is sent directly below.
                        if (this.remoteServer == null)
                        {
                            IConnector connector = agentEnvironment.CreateNetworkConnector(serverHost);
                            connector.Connect(this,
                                              tmpUpgradeAgent,
                                              (retServer, endPoint, isExternal) =>
                                                  OnConnectSuccess(retServer, endPoint, characteristics, requestId, callback, serverHost, isExternal),
                                              connectFailure ?? (connectFailure = (retServer, result, isExternal)
                                                                                  =>
                                                                                  OnConnectVersionMisMatch(result, retServer, tmpUpgradeAgent, callback, serverHost, isExternal)),
                                              HandleDisconnect);
                            return;
                        }
                    }
                    ServerAuthenticate(requestId, characteristics, callback);
                }
            }
            catch (Exception e)
            {
                // Any non-fatal exception while setting up the connection is reported to the
                // caller as NetworkError after a disconnect.
                HandleAuthenticateError(callback, requestId, e);
            }
        }

        /// <summary>
        /// Adds the handler with pendingRequests.Add directly, bypassing RegisterResponseHandler's
        /// connection check. Callers reach this only once a channel is attached. The reply arrives
        /// in the public OnAuthenticateComplete, which removes the handler and switches state.
        /// </summary>
        private void ServerAuthenticate(long requestId, ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback)
        {
            pendingRequests.Add(requestId, new SimpleResponseHandler<AuthenticationInfo>(callback));
            remoteServer.Authenticate(requestId, characteristics, GetAgentInfo());
        }

        /// <summary>
        /// Runs on connector success. A null channel returns the agent to Disconnected and reports
        /// NetworkError. Otherwise it records the host, the external flag and the local end point,
        /// starts the net shaper on the channel, and sends Authenticate. The caller's callback is
        /// wrapped so that stored events are reported first on success.
        /// </summary>
        private void OnConnectSuccess(IRemoteServerChannel server, EndPoint myEndPoint, ContainerCharacteristics characteristics, long requestId, Action<ServerError, AuthenticationInfo> callback, string serverHost, bool isExternal)
        {
            try
            {
                remoteServer = server;
                // remoteServer is assigned before the null check, so a null result also leaves the
                // field null.
                if (remoteServer == null)
                {
                    ChangeState(GetAgentState(StateType.Disconnected));
                    callback(ServerError.NetworkError, null);
                    return;
                }
                // serverHost is set only after the channel is confirmed. StateAuthenticate relies
                // on it to detect an existing session.
                this.serverHost = serverHost;
                External = isExternal;
                logger.DebugFormat("Agent connect from {0} success, external {1}", myEndPoint, External);

                localEndPoint = myEndPoint;
                // localEndPoint is recorded before sending Authenticate because GetAgentInfo
                // derives CurrentAddress from it.
                netShaper.Start(remoteServer);

                logger.TraceFormat("Sending Authenticate: request-id={0}.", requestId);

                ServerAuthenticate(requestId, characteristics,
                                   delegate(ServerError status, AuthenticationInfo authInfo)
                                   {
                                       OnAuthenticateComplete(callback, status, authInfo);
                                   });
            }
            catch (Exception e)
            {
                HandleAuthenticateError(callback,requestId, e);
            }
        }

        /// <summary>
        /// On success, stored events are reported before the caller's callback runs, so they are
        /// sent even if the callback disconnects.
        /// </summary>
        private void OnAuthenticateComplete(Action<ServerError, AuthenticationInfo> callback, ServerError status, AuthenticationInfo authInfo)
        {
            if (status.IsSuccess)
            {
                agentEnvironment.EventReporter.ReportStoredEvents();
            }
            callback(status, authInfo);
        }

        /// <summary>
        /// Fatal exceptions propagate. Otherwise it disconnects through the current state, drops
        /// the pending entry (if one was added) and reports NetworkError. Exceptions from the
        /// callback are logged unless fatal.
        /// </summary>
        private void HandleAuthenticateError(Action<ServerError, AuthenticationInfo> callback, long requestId, Exception e)
        {
            if (ExceptionUtils.IsExceptionFatal(e)) throw e;
            logger.Warn(string.Format("Error processing Authenticate request-id {0}: {1}", requestId, e.Message),
                        e);
            Disconnect();
            try
            {
                pendingRequests.Remove(requestId);
                callback(ServerError.NetworkError, null);
            }
            catch (Exception ae)
            {
                ExceptionUtils.ReThrowExceptionIfFatal(ae);
                logger.Warn("Unhandled exception in callback", ae);
            }
        }

        /// <summary>
        /// The agent always returns to Disconnected here. A gateway error, or a failed user
        /// authentication on an external connection, is passed straight to the caller. Otherwise
        /// the upgrade channel is attached to the temporary agent, and if it is non-null both the
        /// host and that agent are kept for DownloadInstaller and ReportEvent. In every path the
        /// callback gets the mismatch error and null info.
        /// </summary>
        private void OnConnectVersionMisMatch(ServerError mismatchError,
                                             IUpgradeServerChannel upgradeServer, UpgradeAgent tmpUpgradeAgent, Action<ServerError, AuthenticationInfo> callback, string serverHost, bool isExternal)
        {
            ChangeState(GetAgentState(StateType.Disconnected));
            External = isExternal;
            logger.DebugFormat("Agent connect success, external {0}", External);

            // Example: when External is true and the code is UserAuthenticationFailed, no upgrade
            // agent is kept and serverHost stays unchanged.
            if (mismatchError.IsGatewayError || (External && mismatchError.ErrorCode == ServerError.Code.UserAuthenticationFailed))
            {
                logger.Debug("Gateway Authentication failed");
                callback(mismatchError, null);
                return;
            }

            tmpUpgradeAgent.UpgradeServer = upgradeServer;
            if (tmpUpgradeAgent.UpgradeServer != null)
            {
                this.serverHost = serverHost;
                upgradeAgent = tmpUpgradeAgent;
            }
            callback(mismatchError, null);
        }

        /// <summary>
        /// Logs whether an OS product id is present, then lets the current state decide whether the
        /// update is sent.
        /// </summary>
        public void UpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
            if (characteristics.MachineInventory != null && characteristics.MachineInventory.OsProductId != null)
            {
                logger.TraceFormat("UpdateContainerCharacteristics OsProductId = {0}", characteristics.MachineInventory.OsProductId);
            }
            else
            {
                logger.TraceFormat("UpdateContainerCharacteristics OsProductId is absent");
            }

            State.UpdateContainerCharacteristics(characteristics);
        }

        /// <summary>
        /// Silently does nothing when no channel is attached. No request id is used and no reply is
        /// expected.
        /// </summary>
        public void StateUpdateContainerCharacteristics(ContainerCharacteristics characteristics)
        {
            if (remoteServer != null)
            {
                remoteServer.UpdateContainerCharacteristics(characteristics);
            }
        }

        public void StateInviteRemoteAssistance(byte[] invitation)
        {
            var server = remoteServer;
        }

        /// <summary>
        /// Builds the description sent with Authenticate. ListeningPort comes from
        /// "branchReflectorBindPort" with 8001 as the default, and CurrentAddress is derived from
        /// the end point recorded at connect time.
        /// </summary>
        private AgentInformation GetAgentInfo()
        {
            var info = new AgentInformation();
            info.BranchCastingEnabled = peerCacheAgentManager != null && peerCacheAgentManager.Active;
            info.IsReflector = branchReflectorServer.Active;
            info.Site = agentEnvironment.GetLocalAdSite();
            info.IsExternal = External;
            info.LocalAddresses = agentEnvironment.GetLocalAddresses();
            info.CurrentAddress = agentEnvironment.GetCurrentAddress(localEndPoint);
            info.ListeningPort = ConfigEnvironment.GetConfigNumericInt("branchReflectorBindPort", 8001);
            logger.DebugFormat("Local AgentInfo: {0}", info);
            return info;
        }

        // The only operation that requires explicit handling is when the entire message is completed by the endpoint
        //  (e.g. Block transfer, Complete, etc.). When the message consists of multiple messages, e.g. Download, where all 
        //  sub-messages (TransferStreamInit, Block TransferStreamBlock, Complete, etc.) are associated with the 
        //  requestId, call an OnXXX method to field it.
        private void HandleDisconnect(object sender, EventArgs eventArgs)
        {
            // Reached from the channel's disconnect event, from StateDisconnect, and on
            // authentication failure. It detaches the channel, switches to Disconnected, fails
            // every pending handler, the upload and the upgrade agent with NetworkError, and
            // raises NetworkDisconnect only if a channel was attached.
            logger.DebugFormat("Disconnect event received from {0} with args: {1}", sender,
                               eventArgs != null ? eventArgs.ToString() : "None");

            bool shouldNotify;
            IDictionary<long, IResponseHandler> toClear;
            // Under lock(this) it captures whether a channel existed, detaches it and moves
            // pending handlers into a copy. Because RegisterResponseHandler also takes lock(this)
            // and checks remoteServer, no new handler can be added between the copy and the clear
            // and then be missed.
            lock (this)
            {
                shouldNotify = remoteServer != null;
                serverHost = null;

                DetachRemoteServer();

                ChangeState(GetAgentState(StateType.Disconnected));

                toClear = new Dictionary<long, IResponseHandler>(pendingRequests);
                pendingRequests.Clear();
            }

            // Handlers are completed outside the lock from the copy, so a callback that starts a
            // new request gets a NetworkError from registration instead of being cleared by this
            // pass.
            foreach (var pendingRequest in toClear)
            {
                pendingRequest.Value.OnComplete(ServerError.NetworkError);
            }

            // The upload controller and the upgrade agent are notified separately from the pending
            // requests.
            if (uploadController != null)
            {
                uploadController.OnComplete(ServerError.NetworkError);
            }
            if (upgradeAgent != null)
            {
                upgradeAgent.OnComplete(ServerError.NetworkError);
            }

            // Raising the event only when a channel was attached keeps repeated disconnects, for
            // example a failed authenticate followed by a channel event, from notifying
            // subscribers twice.
            if (shouldNotify) NotifyNetworkDisconnect();
        }

        /// <summary>
        /// Copies the delegate before invoking it so an unsubscription in between cannot null it.
        /// Subscriber exceptions are logged and not propagated, and the event args are null.
        /// </summary>
        private void NotifyNetworkDisconnect()
        {
            try
            {
                var handler = NetworkDisconnect;
                if (handler != null)
                {
                    handler(this, null);
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception during NetworkDisconnect callback invokation", e);
            }
        }

        /// <summary>
        /// Goes through the current state. StateDisconnect holds the actual teardown.
        /// </summary>
        public void Disconnect()
        {
            State.Disconnect();
        }

        public void GetBiInfo(ImageIdentifier[] identifiers, Action<ServerError, BiInfo[]> callback)
        {
            State.GetBiInfo(identifiers, callback);
        }

        public void StateDisconnect()
        {
            logger.TraceFormat("Received Disconnect");
            HandleDisconnect(this, null);
        }

        /// <summary>
        /// Stops the net shaper before disconnecting the channel, then clears the channel and host.
        /// Non-fatal errors are logged and fatal ones rethrown.
        /// </summary>
        private void DetachRemoteServer()
        {
            if (remoteServer != null)
            {
                try
                {
                    logger.TraceFormat("Disconnecting remote server");
                    netShaper.Stop();
                    remoteServer.Disconnect();
                    remoteServer = null;
                    serverHost = null;
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e)) throw;

                    logger.WarnFormat("Error disconnecting client: {0}", e.Message);
                }
            }
            // The upgrade agent is disconnected whether or not a channel existed, which covers
            // sessions left by a version mismatch.
            if (upgradeAgent != null)
            {
                upgradeAgent.Disconnect();
            }
        }

        #region INotifyHandler

        /// <summary>
        /// Removes the handler. Success or AlreadyAuthenticated moves the agent to Connected,
        /// records the device id and refreshes reflector connections. Any other status disconnects
        /// fully. Only plain success also requests configuration. The caller's callback runs last
        /// with the normalized status.
        /// </summary>
        public void OnAuthenticateComplete(long requestId, ServerError status, AuthenticationInfo authenticationInfo)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<SimpleResponseHandler<AuthenticationInfo>>(requestId, true);
            // AlreadyAuthenticated is treated as connected for the state switch, but it does not
            // trigger the configuration request below.
            if (status.IsSuccess || status.ErrorCode == ServerError.Code.AlreadyAuthenticated)
            {
                ChangeState(GetAgentState(StateType.Connected));
                // Reads authenticationInfo.ContainerId, so a successful status must come with
                // non-null info.
                ActiveDeviceId = authenticationInfo.ContainerId.Id;
                if (agentEnvironment.BranchReflector.Active)
                {
                    agentEnvironment.BranchReflector.UpdateActiveConnections();
                }
            }
            else
            {
                HandleDisconnect(this, null);
                ChangeState(GetAgentState(StateType.Disconnected));
            }
            if (status.IsSuccess)
            {
                logger.DebugFormat(
                    "Successfully authenticated with the server (request-id={0}), node-id={1}, node-name: {2}, server-time: {3}, server-UTC-time: {4}, requesting configuration",
                    requestId, authenticationInfo.ServerInfo.NodeId, authenticationInfo.ServerInfo.NodeName,
                    authenticationInfo.ServerInfo.ServerTime, authenticationInfo.ServerInfo.ServerUtcTime);
                // The configuration request uses a new id without a registered handler.
                // OnConfigurationAvailable handles the reply without looking up pendingRequests.
                remoteServer.GetConfiguration(GetNextId());
            }
            handler.Callback(status, authenticationInfo);
        }

        /// <summary>
        /// The handler found for the id must implement IDataResponseHandler, otherwise the cast
        /// throws InvalidCastException. The handler receives remoteServer.ReadNextMessage so it
        /// decides when the next message is read, and a target for sending data back under the same
        /// id.
        /// </summary>
        public void OpenStream(long requestId, int streamId, TransferStreamInfo info)
        {
            // When the id is not pending, the lookup helper reads the next message itself so the
            // channel keeps flowing. It returns null for a recently closed id and throws for an
            // unknown one.
            var handler = TryGetResponseHandlerWithReadNextMessage(requestId);
            if (handler != null)
            {
                var dataResponseHandler = (IDataResponseHandler) handler;
                IXmitTarget target = new ClientToServerXmit(remoteServer, requestId);
                dataResponseHandler.OpenStream(streamId, info, remoteServer.ReadNextMessage, target);
            }
        }

        /// <summary>
        /// Same lookup and cast rules as OpenStream. ReadNextMessage is handed to the handler so
        /// the next message is read only after the block has been taken.
        /// </summary>
        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast)
        {
            var handler = TryGetResponseHandlerWithReadNextMessage(requestId);
            if (handler != null)
            {
                var dataResponseHandler = (IDataResponseHandler) handler;
                dataResponseHandler.StreamBlockArrived(streamId, block, isLast, remoteServer.ReadNextMessage);
            }
        }

        /// <summary>
        /// Unlike the stream methods, this does not read the next message. Data handlers receive
        /// XmitComplete, and other handlers receive OnComplete. The entry is not removed here.
        /// </summary>
        public void XmitComplete(long requestId, ServerError status)
        {
            status = FixResultStatus(status);
            var handler = TryGetResponseHandler(requestId);
            if (handler == null)
            {
                return;
            }
            if (handler is IDataResponseHandler)
            {
                ((IDataResponseHandler) handler).XmitComplete(status);
            }
            else
            {
                handler.OnComplete(status);
            }
        }

        /// <summary>
        /// Returns the handler, or null after HandleBadRequestId has answered a recently closed id.
        /// It throws InvalidRequestIdException for an id that is neither pending nor closed.
        /// </summary>
        private IResponseHandler TryGetResponseHandler(long requestId)                                                        
        {
            IResponseHandler handler;
            if (!pendingRequests.TryGetValue(requestId, out handler))
            {
                HandleBadRequestId(requestId);
                return null;
            }
            return handler;
        }

        /// <summary>
        /// For an unknown id, HandleBadRequestId throws before the explicit read. The catch block
        /// therefore issues ReadNextMessage and rethrows, so the channel is read again in both the
        /// closed-id and the unknown-id cases.
        /// </summary>
        private IResponseHandler TryGetResponseHandlerWithReadNextMessage(long requestId)                                                        
        {
            try
            {
                IResponseHandler handler;
                if (!pendingRequests.TryGetValue(requestId, out handler))
                {
                    HandleBadRequestId(requestId);
                    remoteServer.ReadNextMessage();
                    return null;
                }
                return handler;
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                remoteServer.ReadNextMessage();
                throw;
            }
        }

        /// <summary>
        /// Answers a late message for a closed id with XmitComplete carrying the original close
        /// status, then purges expired entries. Example: request 7 failed with status S and was
        /// unregistered; a block for 7 arriving two seconds later gets XmitComplete(7, S). After
        /// the default five-second window has passed and a cleanup has run, the same block throws
        /// InvalidRequestIdException.
        /// </summary>
        private void HandleBadRequestId(long requestId)
        {
            ClosedRequest request;
            // TryGetValue does not check expiry, so an entry past its time that has not yet been
            // purged is still answered.
            if (!closedRequests.TryGetValue(requestId, out request))
            {
                throw new InvalidRequestIdException(requestId);
            }
            logger.DebugFormat("Received request for a closed transaction (request-id={0})",requestId);
            closedRequests.CleanRequests();
            remoteServer.XmitComplete(requestId, request.CloseStatus);
        }

        /// <summary>
        /// Estimates from the active download controller and the channel's rate limiter. Both may
        /// be null when no download is running or no channel is attached.
        /// </summary>
        public TimeSpan EstimateDownloadTime(long fileSizeInBytes)
        {
            return new QuickOnDemandLogic(activeDownloadController, (remoteServer != null) ? remoteServer.RateLimiter : null).EstimateDownloadTime(fileSizeInBytes);
        }

        public IProgressToken DownloadFile(ManifestNode node, DownloadFileCompletion callback)
        {
            return State.DownloadFile(node, callback);
        }

        /// <summary>
        /// Only File nodes are accepted; anything else throws ArgumentException instead of invoking
        /// the callback. With no channel, or no active non-restore download to serve the on-demand
        /// request, the callback gets NetworkError and the method returns null. Otherwise the
        /// controller's progress token is returned.
        /// </summary>
        public IProgressToken StateDownloadFile(ManifestNode node, DownloadFileCompletion callback)
        {
            string path = node.Path;

            logger.DebugFormat("Received DownloadFile (on-demand download): path={0}", path);

            if (node.Type != EntryType.File)
            {
                throw new ArgumentException(
                    string.Format("Download-file was called with unsupported node type: {0}", node));
            }
            lock (this)
            {
                if (remoteServer == null)
                {
                    callback(ServerError.NetworkError, path);
                    return null;
                }
            }


            // Copies the volatile field once so the null check and the call use the same
            // controller even if a download finishes in between.
            IDownloadController controller = activeDownloadController;
            if (controller == null)
            {
                logger.WarnFormat("OnDemand request for {0} dropped, since controller not initialized", path);
                callback(ServerError.NetworkError, path);
                return null;
            }

            logger.Trace("Sending download file request to active download controller.");
            return controller.DownloadFile((FileEntry) node, callback);
        }

        /// <summary>
        /// Wraps a single download into a one-item batch. The package's own completion callback is
        /// null, so the result reaches the caller only through completionCallback.
        /// </summary>
        public IProgressToken Download(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea,
                                       ILocalStore localStore, ImageInfo imageInfo, bool urgent,
                                       Action<ServerError> completionCallback,
                                       Action<string> itemCallback)
        {
            var downloadRequest = new DownloadParametersPackage()
                                      {
                                          Manifest = manifest,
                                          FileCreator = fileCreator,
                                          StagingArea = stagingArea,
                                          ImageInfo = imageInfo,
                                          Urgent = urgent,
                                          DownloadCompletionCallback = null,
                                          ItemCallback = itemCallback
                                      };
            var downloads = new List<DownloadParametersPackage> {downloadRequest};

            return BatchDownload(downloads, localStore, completionCallback);
        }

        public IProgressToken BatchDownload(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            return State.Download(listDownloads, localStore, completionCallback);
        }

        /// <summary>
        /// Run by BatchDownloadManager for each package. It uses two ids, one for the download and
        /// one for its component sub-request. A manifest with no files completes immediately with
        /// Success without contacting the server. Otherwise a DownloadController is built on the
        /// current channel and started.
        /// </summary>
        private void ProcessSingleDownload(BatchDownloadManager downloadManager,
                                           DownloadParametersPackage downloadRequest,
                                           IPrivateProgressToken progressToken, ILocalStore localStore)
        {
            long requestId = GetNextId();
            long downloadComponentRequestId = GetNextId();

            logger.DebugFormat("Processing Download: request-id: {0}, image_info: {1}, manifest_id: {2}, entries: {3}, data files: {4}, size: {5}, context: {6}", requestId, downloadRequest.ImageInfo, downloadRequest.Manifest.UniqueIdentifier, downloadRequest.Manifest.TotalFileCount, downloadRequest.Manifest.TotalDataCount, downloadRequest.Manifest.TotalFileSize, downloadRequest.ContextId);

            if (NoRealDownloadNeeded(downloadRequest))
            {
                downloadManager.OnSingleDownloadComplete(ServerError.Success);
                return;
            }

            IDownloadController controller = new DownloadController(downloadRequest.FileCreator, downloadRequest.StagingArea,
                                                    localStore, this, remoteServer, netEnvironment,
                                                    reflectorTransactionKeeper);
            // A FileRestore download does not replace the controller that serves on-demand
            // DownloadFile requests; MarkDownloadComplete clears the field only for the same image
            // types.
            if (downloadRequest.ImageInfo.ImageType != ImageType.FileRestore)
            {
                //this is used only for on demand logic
                activeDownloadController = controller;
            }

            // The lambda reads downloadRequest.ItemCallback when each item finishes, not when the
            // download starts.
            controller.Download(requestId, downloadComponentRequestId, downloadRequest, progressToken, 
                (string path) => { downloadRequest.ItemCallback(path); },
                downloadManager.OnSingleDownloadComplete);
        }

        /// <summary>
        /// The decision rests on TotalFileCount alone, not on TotalDataCount or TotalFileSize.
        /// </summary>
        private static bool NoRealDownloadNeeded(DownloadParametersPackage request)
        {
            return request.Manifest.TotalFileCount == 0;
        }

        /// <summary>
        /// The batch's final callback notifies the state with DownloadComplete before the caller's
        /// callback. A caller that starts another request from its callback therefore does so after
        /// the state has been told the download ended.
        /// </summary>
        public IProgressToken StateDownload(IList<DownloadParametersPackage> listDownloads, ILocalStore localStore, Action<ServerError> completionCallback)
        {
            logger.DebugFormat("Received Download request, num entires in batch: {0}", listDownloads.Count);

            var manager = new BatchDownloadManager(listDownloads, ProcessSingleDownload, localStore,
            (ServerError status) =>
            {
                State.DownloadComplete();
                completionCallback(status);
            });

            return manager.ProcessDownloadRequests();
        }

        /// <summary>
        /// Restores files through the same batch machinery with one package. EmptyLocalStore is
        /// passed so nothing is taken from a local store, and completion notifies the state with
        /// RestoreComplete before the caller.
        /// </summary>
        public IProgressToken StateFileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, IStagingArea stagingArea, ImageInfo imageInfo, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            logger.DebugFormat("Received RestoreFile request, num files: {0}", manifest.TotalDataCount);

            // Always download to disk
            IList<DownloadParametersPackage> listFileDownloads = CreateRestoreFileDownloads(manifest, fileCreator, stagingArea, imageInfo, itemCallback);

            var manager = new BatchDownloadManager(listFileDownloads, ProcessSingleDownload, new EmptyLocalStore(),
                (ServerError status) =>
                {
                    State.RestoreComplete();
                    completionCallback(status);
                });

            return manager.ProcessDownloadRequests();
        }

        /// <summary>
        /// The per-package completion is a no-op, so the batch callback in StateFileLevelRestore is
        /// the only place the result is reported.
        /// </summary>
        private static IList<DownloadParametersPackage> CreateRestoreFileDownloads(IStreamingManifest manifest, IFileCreator fileCreator,
            IStagingArea stagingArea, ImageInfo imageInfo, Action<string> itemCallback)
        {
            var package = new DownloadParametersPackage()
            {
                Manifest = manifest,
                FileCreator = fileCreator,
                StagingArea = stagingArea,
                ImageInfo = imageInfo,
                DownloadCompletionCallback = (ServerError param0) => { },
                ItemCallback = itemCallback
            };
            return new DownloadParametersPackage[] { package };
        }

        public IProgressToken FileLevelRestore(IStreamingManifest manifest, IFileCreator fileCreator, 
            IStagingArea stagingArea, ImageVersion version, Action<ServerError> completionCallback, Action<string> itemCallback)
        {
            // The identifier uses 0 with the given version, and the FileRestore type keeps
            // activeDownloadController untouched in ProcessSingleDownload.
            ImageInfo imageInfo = new ImageInfo(new ImageIdentifier(0, version), ImageType.FileRestore);
            return State.FileLevelRestore(manifest, fileCreator, stagingArea, imageInfo, completionCallback, itemCallback);
        }

        public IProgressToken Upload(IStreamingManifest manifest, IFileOpener fileOpener, EndPointImageInfo endPointImgInfo, Action<ServerError, ImageVersion> callback, bool isCommittingUpload)
        {
            return State.Upload(manifest, fileOpener, endPointImgInfo, callback, isCommittingUpload);
        }

        public IProgressToken UploadSysreport(long token, IFileOpener fileOpener,  string filename, Action<ServerError> callback)
        {
            return State.SimpleUpload(token, fileOpener, filename, callback);
        }

        /// <summary>
        /// Stores the caller's callback and a new controller in single fields, so starting a second
        /// upload before the first completes replaces both. The result arrives through
        /// OnUploadComplete, and dedup progress through OnProgressUpdate.
        /// </summary>
        public IProgressToken StateUpload(IStreamingManifest manifest, IFileOpener fileOpener, EndPointImageInfo endPointImgInfo, bool isCommittingUpload, Action<ServerError, ImageVersion> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat(
                "Received Upload: request-id: {0}, endPointImgInfo: {1}, bi_commit: {2}, manifest_id: {3}, entries: {4}, data files: {5}, size: {6}",
                requestId, endPointImgInfo, isCommittingUpload,  manifest.UniqueIdentifier, manifest.TotalFileCount, manifest.TotalDataCount, manifest.TotalFileSize);

            // The field must be set before Start, because UploadCompleteCallback reads it when the
            // controller finishes.
            uploadCompletionCallback = callback;
            uploadController = new UploadController(requestId, manifest, fileOpener, endPointImgInfo,
                                                    UploadCompleteCallback, this, remoteServer, isCommittingUpload, netEnvironment);

            return uploadController.Start();
        }

        /// <summary>
        /// Uploads one named file with the server-supplied token. Completion goes through
        /// UploadCompleteCallback, so the state hears UploadComplete before the caller. The
        /// returned token wraps the uploader.
        /// </summary>
        public IProgressToken StateSimpleUpload(long token, IFileOpener fileOpener, string filename, Action<ServerError> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received SimpleUpload: request-id={0}, filename={1}, token={2}", requestId, filename, token);

            var uploader = new SimpleUploadController(requestId, this, fileOpener, filename, token,
                                                      delegate(ServerError status) { UploadCompleteCallback(callback, status); });
            uploader.Start();
            return new ProgressToken(uploader);
        }

        /// <summary>
        /// Notifies the state before the caller, so the callback runs after the state has left its
        /// uploading handling.
        /// </summary>
        private void UploadCompleteCallback(Action<ServerError> callback, ServerError status)
        {
            State.UploadComplete();
            callback(status);
        }

        /// <summary>
        /// Logs any signature mismatches carried in the status, copies the stored callback into a
        /// local, notifies the state, and then invokes the copy.
        /// </summary>
        private void UploadCompleteCallback(ServerError status, ImageVersion imageVersion)
        {
            SignatureMismatchError.LogMismatches(status);

            // The stored callback is copied first, so a new upload started from inside
            // State.UploadComplete cannot swap in its own callback before this one is called.
            Action<ServerError, ImageVersion> accCallback = uploadCompletionCallback;

            State.UploadComplete();
            accCallback(status, imageVersion);
        }

        /// <summary>
        /// Same snapshot, register and send pattern as StateActivate. GetCvdHandler receives the
        /// caller's local state, and its reply arrives in OnPvdAvailable. On failure the callback
        /// gets InternalError with null info.
        /// </summary>
        public void StateGetCvd(Action<ServerError, PvdInfo> callback, LocalState localState)
        {
            IRemoteServerChannel server;
            lock (this)
            {
                if (remoteServer == null)
                {
                    logger.Trace("Received GetCvd request - but connection is lost");
                    callback(ServerError.NetworkError, null);
                    return;
                }
                server = remoteServer;
            }

            long requestId = GetNextId();
            logger.DebugFormat("Received GetCvd: request-id={0}, local-version={1}", requestId, localState);

            try
            {
                if (!RegisterResponseHandler(requestId, new GetCvdHandler(localState, callback, netEnvironment))) return;
                server.GetPvd(requestId, localState);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;


                logger.Error(string.Format("Error processing GetCvd request-id {0}.", requestId), e);
                pendingRequests.Remove(requestId);
                try
                {
                    callback(ServerError.InternalError, null);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke.", ae);
                }
            }
        }

        public void GetCvd(Action<ServerError, PvdInfo> callback, LocalState localState)
        {
            State.GetCvd(callback, localState);
        }

        public void UpdateStatus(DesktopServiceStatus newStatus)
        {
            State.UpdateStatus(newStatus);
        }

        /// <summary>
        /// Sends the status without a request id or handler, so no reply is tracked. With no
        /// channel it is dropped after a debug log, and non-fatal send errors are only logged.
        /// </summary>
        public void StateUpdateStatus(DesktopServiceStatus newStatus)
        {
            logger.TraceFormat("Received UpdateStatus: status={0}", newStatus);
            try
            {
                IRemoteServerChannel server;
                lock (this)
                {
                    if (remoteServer == null)
                    {
                        logger.Debug("Received update status request - but connection is lost");
                        return;
                    }
                    server = remoteServer;
                }

                server.UpdateStatus(newStatus);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Warn("Error processing UpdateStatus request.", e);
            }
        }

        public void ReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription,
                                long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback)
        {
            State.ReportEvent(eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset, callback);
        }

        /// <summary>
        /// While an upgrade agent exists, events go through it instead of the regular channel.
        /// Otherwise this follows the snapshot, register and send pattern, and the reply is
        /// completed in OnEventReported.
        /// </summary>
        public void StateReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription,
                                long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback)
        {
            logger.DebugFormat("Received ReportEvent: type={0}, severity={1}, short_desc={2}, long_desc={3}, timeOffset={4}",
                               eventType, eventSeverity, shortDescription, longDescription, timeOffset);
            
            // Events can only be dated now or in the past: a positive offset throws
            // ArgumentException before anything is sent.
            if (timeOffset > TimeSpan.Zero) throw new ArgumentException("timeOffset must be zero or negative");

            if (upgradeAgent != null)
            {
                upgradeAgent.ReportEvent(eventType, eventSeverity, timeOffset, shortDescription, longDescription, exceptionDescription, callback);
                return;
            }

            // The id is taken before the connection check, so a dropped request still uses up an
            // id.
            long requestId = GetNextId();

            IRemoteServerChannel server;
            lock (this)
            {
                if (remoteServer == null)
                {
                    callback(ServerError.NetworkError);
                    return;
                }
                server = remoteServer;
            }

            try
            {
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler(callback))) return;

                server.ReportEvent(requestId, eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                pendingRequests.Remove(requestId);
                logger.Error(string.Format("Error processing ReportEvent request-id {0}.", requestId), e);
                try
                {
                    callback(ServerError.InternalError);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke", ae);
                }
            }
        }

        /// <summary>
        /// Reports a snooze as an Info client event through the normal state dispatch, with a
        /// callback that ignores the result.
        /// </summary>
        public void ReportSnooze(string initiatingUser, long snoozeTime)
        {
            logger.DebugFormat("Received ReportSnooze: user={0}, localTime={1}, snoozeTime={2}",
                               initiatingUser, DateTime.UtcNow, snoozeTime);
            // The description joins the user and the snooze time; user "u" with snoozeTime 60
            // gives "u, 60".
            string description = string.Format("{0}, {1}", initiatingUser, snoozeTime);

            ReportEvent(EventType.Clients,EventSeverity.Info,30001,999,
                description,TimeSpan.Zero,delegate {});
        }

        public void UpdateConnectedClients(long[] connectedClients)
        {
            State.UpdateConnectedClients(connectedClients);
        }

        /// <summary>
        /// Takes an id but registers no handler, so any reply for this id is not routed here. With
        /// no channel it returns silently, and non-fatal errors are only logged.
        /// </summary>
        public void StateUpdateConnectedClients(long[] connectedClients)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received StateUpdateConnectedClients: connectedClients ({0})", ToReadableString(connectedClients));

            try
            {
                IRemoteServerChannel server;
                lock (this)
                {
                    if (remoteServer == null)
                    {
                        return;
                    }
                    server = remoteServer;
                }
                server.SetConnectedClients(requestId, connectedClients);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Error(string.Format("Error processing StateUpdateConnectedClients request-id {0}", requestId), e);
            }
        }

        /// <summary>
        /// Joins ids with ", " for logging: [3, 5] gives "3, 5" and an empty array gives an empty
        /// string.
        /// </summary>
        private static string ToReadableString(IEnumerable<long> connectedClients)
        {
            return string.Join(", ", connectedClients.Select(x => x.ToString()).ToArray());
        }

        public void AbortDownload(AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr, Action<ServerError> callback)
        {
            State.AbortDownload(abortDownloadType, imageInfo, messageStr, callback);
        }

        /// <summary>
        /// Same snapshot, register and send pattern. The reply is completed in OnAbortDownload, and
        /// on failure the callback gets InternalError.
        /// </summary>
        public void StateAbortDownload(AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr, Action<ServerError> callback)
        {
            long requestId = GetNextId();

            logger.DebugFormat("Received StateAbortDownload: abortDownloadType {0}, image {1}, error message {2}",
                               abortDownloadType, imageInfo, messageStr);

            IRemoteServerChannel server;
            lock (this)
            {
                if (remoteServer == null)
                {
                    callback(ServerError.NetworkError);
                    return;
                }
                server = remoteServer;
            }

            try
            {
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler(callback))) return;

                server.AbortDownload(requestId, abortDownloadType, imageInfo, messageStr);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                pendingRequests.Remove(requestId);
                logger.Error(
                    string.Format("Error processing StateAbortDownload request-id {0} abortDownloadType {1}, image {2} error message {3}.",
                        requestId, abortDownloadType, imageInfo, messageStr),
                    e);
                try
                {
                    callback(ServerError.InternalError);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke", ae);
                }
            }
        }

        /// <summary>
        /// A full shutdown stops the peer cache manager and the reflector before the state
        /// shutdown, which also disconnects. QuickShutdown skips both and does not disconnect.
        /// </summary>
        public void Shutdown()
        {
            peerCacheAgentManager.Shutdown();
            branchReflectorServer.Shutdown();
            State.Shutdown(true);
        }

        public void QuickShutdown()
        {
            State.Shutdown(false);
        }

        /// <summary>
        /// Only the first call passes the Interlocked check, even when calls race. IsShutdown is
        /// set before the work starts. A full shutdown disconnects through the state. Both kinds
        /// save the file info cache, close the chunk cache and notify the agent creator.
        /// </summary>
        public void StateShutdown(bool full)
        {
            // The counter is never decremented, so after one shutdown all later calls only log and
            // return.
            if (Interlocked.Increment(ref shutdownCounter) > 1)
            {
                logger.Debug("Agent shutdown requested, but already shutdown.");
                return;
            }
            IsShutdown = true;
            logger.InfoFormat("Agent {0} shutdown requested", full ? "full" : "quick");

            statLogger.Info("Agent shutdown");
            StatManager<CounterNames>.Instance.LogAll(statLogger);

            if (full)
            {
                Disconnect();
            }
            // The file info cache is saved on quick shutdowns too, so signature data survives
            // either path.
            agentEnvironment.NetEnvironment.SaveFileInfoCache();
            if (chunkCache != null)
            {
                chunkCache.Close();
            }
            if (agentEnvironment.AgentCreator != null)
            {
                agentEnvironment.AgentCreator.OnAgentShutdown();
            }
        }

        public void BuildOfflineCache(IStreamingManifest manifest, IFileOpener fileSystem)
        {
            State.BuildOfflineCache(manifest, fileSystem);
        }

        /// <summary>
        /// Sends the net shaper's current RTT and bandwidth measurements to the server.
        /// </summary>
        public void GetProbMeasuresFromClient()
        {
            remoteServer.SendProbeResult(netShaper.GetRtt(), netShaper.GetBandwidth());
        }

        public IFileInfoCache GetSignatureCache()
        {
            return netEnvironment.FileInfoCache;
        }

        /// <summary>
        /// Fills the local chunk cache from files already on disk. It runs only when
        /// "useClientChunkStoreCache" is true (default false). Only File entries between a lower
        /// size bound and an upper bound derived from the cache size are added.
        /// </summary>
        public void StateBuildOfflineCache(IStreamingManifest manifest, IFileOpener fileSystem)
        {
            if (!ConfigEnvironment.GetConfigBool("useClientChunkStoreCache", false))
            {
                logger.DebugFormat("ChunkCache disabled, skipping adding offline files");
                return;
            }

            logger.DebugFormat("Building offline block-level cache, total files: {0}, total size: {1}",
                               manifest.TotalDataCount, manifest.TotalFileSize);
            // With "fileSizeForBlockDiff" unset the lower bound is long.MaxValue, so every file
            // smaller than that is skipped. Set to 1048576, a 500000-byte file is skipped and a
            // 2000000-byte file passes this check.
            var minSizeInBytes = ConfigEnvironment.GetConfigNumericLong("fileSizeForBlockDiff", long.MaxValue);
            foreach (var node in manifest)
            {
                if (node.Type != EntryType.File) continue;
                var fileEntry = (FileEntry) node;
                if (fileEntry.Size < minSizeInBytes)
                {
                    logger.VerboseFormat("File {0} is under minimal size for caching, skipping", fileEntry.Path);
                    continue;
                }
                // The upper bound is MathUtils.GetPercentageShare of the cache's MaxSize with
                // GetChunkStoreCacheThreshold as the share.
                if (fileEntry.Size > MathUtils.GetPercentageShare(chunkCache.MaxSize,  GetChunkStoreCacheThreshold))
                {
                    logger.TraceFormat("Not adding file {0} to cache - too big", fileEntry.Path);
                    continue;
                }
                logger.TraceFormat("Adding file {0}, size: {1}", fileEntry.Path, fileEntry.Size);
                FillChunkStoreCache(fileSystem, fileEntry);
            }
        }

        /// <summary>
        /// A static property despite its Get prefix; it always returns the threshold constant.
        /// </summary>
        public static int GetChunkStoreCacheThreshold { get { return DefaultChunkStoreCacheLimitThreshold; } }

        /// <summary>
        /// Requests a fresh configuration, whose reply is applied in OnConfigurationAvailable, and
        /// then raises WakeupCall synchronously. Subscriber exceptions propagate to the caller.
        /// </summary>
        public void Wakeup()
        {
            logger.DebugFormat(
                "Wakeup call received from the server, refreshing configuration and notifying subscribers");
            remoteServer.GetConfiguration(GetNextId());

            var handler = WakeupCall;
            if (handler != null)
            {
                handler(this, new WakeupArgs("wakeup event"));
            }
        }

        /// <summary>
        /// Passes the server's report token to CollectSysreportCall subscribers, synchronously.
        /// </summary>
        public void CollectSysReport(long reportToken)
        {
            logger.DebugFormat("CollectSysReport call received from the server, notifying subscribers");

            var handler = CollectSysreportCall;
            if (handler != null)
            {
                handler(this, new CollectSysreportArgs(reportToken));
            }
        }

        /// <summary>
        /// The macs string is passed unchanged to WolPitcher with a new WolClient.
        /// </summary>
        public void BroadcastWakeOnLan(string macs)
        {
            logger.DebugFormat(
                "Broadcast wake on lan packet call received from the server, sending magic packet");
            var pitcher = new WolPitcher(new WolClient());
            pitcher.WakeOnLan(macs);
        }

        public void GetBiManifest(ImageIdentifier biIdentifier, IFileStream fileStream, Action<ServerError> callback)
        {
            State.GetBiManifest(biIdentifier, fileStream, callback);
        }

        /// <summary>
        /// All four manifest fetches share GetManifest and differ only in the server call passed as
        /// the lambda.
        /// </summary>
        public void StateGetBiManifest(ImageIdentifier biIdentifier, IFileStream fileStream, Action<ServerError> callback)
        {
            GetManifest(callback, fileStream, (server, requestId) => GetBiManifestServerAction(server, requestId, biIdentifier));
        }

        /// <summary>
        /// Has no snapshot step. A missing channel is detected by RegisterResponseHandler, and the
        /// reply is completed in OnBiInfoAvailable.
        /// </summary>
        public void StateGetBiInfo(ImageIdentifier[] identifiers, Action<ServerError, BiInfo[]> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received StateGetBiInfo: request-id={0}, biIdentifiers='{1}'", requestId, ToString(identifiers));
            try
            {
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler<BiInfo[]>(callback))) return;
                remoteServer.GetBiInfo(requestId, identifiers);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Error(string.Format("Error processing StateGetBiInfo request-id {0}.", requestId), e);
                pendingRequests.Remove(requestId);
                try
                {
                    callback(ServerError.InternalError, null);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke.", ae);
                }
            }
        }

        /// <summary>
        /// For logging only. Null gives null, and [A, B] gives "A, B, " because a separator follows
        /// every item.
        /// </summary>
        private static StringBuilder ToString(IEnumerable<ImageIdentifier> identifiers)
        {
            if (identifiers == null) return null;
            var sb = new StringBuilder(256);
            foreach (var identifier in identifiers)
            {
                sb.Append(identifier);
                sb.Append(", ");
            }
            return sb;
        }

        public void GetMachineManifestUid(ImageVersion imageVer, Action<ServerError, Signature> callback)
        {
            State.GetMachineManifestUid(imageVer, callback);
        }

        /// <summary>
        /// Same snapshot, register and send pattern. Failures report Signature.EmptySignature, and
        /// the reply is completed in OnManifestUidAvailable.
        /// </summary>
        public void StateGetMachineManifestUid(ImageVersion imageVer, Action<ServerError, Signature> callback)
        {
            IRemoteServerChannel server;
            lock (this)
            {
                if (remoteServer == null)
                {
                    logger.Trace("Received GetMachineManifestUid request - but connection is lost");
                    callback(ServerError.NetworkError, Signature.EmptySignature);
                    return;
                }
                server = remoteServer;
            }

            long requestId = GetNextId();
            logger.DebugFormat("Received GetMachineManifestUid: request-id={0}, imageVer={1}", requestId, imageVer);

            try
            {
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler<Signature>(callback))) return;
                server.GetMachineManifestUid(requestId, imageVer);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Error(string.Format("Error processing GetMachineManifestUid request-id {0}.", requestId), e);
                pendingRequests.Remove(requestId);
                try
                {
                    callback(ServerError.InternalError, Signature.EmptySignature);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke.", ae);
                }
            }
        }

        public void GetProfileManifest(string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            State.GetProfileManifest(mountPoint, fileStream, callback);
        }

        /// <summary>
        /// Both reflector queries use the environment's manager, not the peerCacheAgentManager
        /// field, which may be an AutoDiscoveryAgentWrapper around it.
        /// </summary>
        public List<ReflectorInfo> GetPotentialBranchReflectorList()
        {
            return agentEnvironment.PeerCacheAgentManager.GetPotentialBranchReflectorList();
        }

        public ReflectorInfo GetCurrentBranchReflector()
        {
            return agentEnvironment.PeerCacheAgentManager.GetCurrentBranchReflector();
        }

        public void CacheProfileManifest(long deviceId, string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            State.CacheProfileManifest(deviceId, mountPoint, fileStream, callback);
        }

        public void StateGetProfileManifest(string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            GetManifest(callback, fileStream, (server, requestId) => GetProfileManifestServerAction(server, requestId, mountPoint));
        }

        public void StateCacheProfileManifest(long deviceId, string mountPoint, IFileStream fileStream, Action<ServerError> callback)
        {
            GetManifest(callback, fileStream, (server, requestId) => CacheProfileManifestServerAction(server, requestId, deviceId, mountPoint));
        }

        public void GetMachineManifest(ImageVersion imageVer, IFileStream fileStream, Action<ServerError> callback)
        {
            State.GetMachineManifest(imageVer, fileStream, callback);
        }

        public void StateGetMachineManifest(ImageVersion imageVer, IFileStream fileStream, Action<ServerError> callback)
        {
            GetManifest(callback, fileStream, (server, requestId) => GetMachineManifestServerAction(server, requestId, imageVer));
        }

        /// <summary>
        /// These server actions log and send. They run inside GetManifest's try block, so a send
        /// exception there closes the stream and reports InternalError.
        /// </summary>
        private static void GetMachineManifestServerAction(IRemoteServer server, long requestId, ImageVersion imageVer)
        {
            string versionDescription = string.Format("Machine version {0}", imageVer);
            logger.DebugFormat("Received GetMachineManifest: request-id={0}, version={1}", requestId, versionDescription);
            server.GetMachineManifest(requestId, imageVer);
        }

        private static void GetBiManifestServerAction(IRemoteServer server, long requestId, ImageIdentifier biIdentifier)
        {
            string versionDescription = string.Format("Bi version {0}", biIdentifier);
            logger.DebugFormat("Received GetBiManifest: request-id={0}, version={1}", requestId, versionDescription);
            server.GetBiManifest(requestId, biIdentifier);
        }

        private static void GetProfileManifestServerAction(IRemoteServer server, long requestId, string mountPoint)
        {
            logger.DebugFormat("Received GetProfileManifest: request-id={0}, mount-point='{1}'", requestId, mountPoint);
            server.GetProfileManifest(requestId, mountPoint);
        }

        private static void CacheProfileManifestServerAction(IRemoteServer server, long requestId, long deviceId, string mountPoint)
        {
            logger.DebugFormat("Received CacheProfileManifest: request-id={0}, device-id={1}, mount-point='{2}'", requestId, deviceId, mountPoint);
            server.CacheProfileManifest(requestId, deviceId, mountPoint);
        }

        /// <summary>
        /// Shared flow for fetching a manifest into fileStream. GetManifest closes the stream
        /// itself on every failure path; otherwise the registered handler owns it. With no channel
        /// the caller gets NetworkError.
        /// </summary>
        private void GetManifest(Action<ServerError> callback, IFileStream fileStream, Action<IRemoteServer, long> getManifestServerAction)
        {
            var connection = GetServer();
            // The connection is a snapshot taken under lock, so a disconnect after this point
            // fails the request through HandleDisconnect instead of a null reference.
            if (connection == null)
            {
                fileStream.Close();
                callback(ServerError.NetworkError);
                return;
            }
            
            long requestId = GetNextId();
            // The handler is registered before the request is sent, so a reply that arrives at
            // once finds it. The registration uses pendingRequests.Add directly, not
            // RegisterResponseHandler.
            PrepareGetManifestHandler(callback, requestId, fileStream);

            try
            {
                getManifestServerAction(connection, requestId);
            }
            catch (Exception e)
            {
                // The stream is closed before the exception is handled, so the caller's callback
                // sees it already closed.
                fileStream.Close();
                SafeHandleManifestException(callback, requestId, e);
            }
        }

        /// <summary>
        /// Builds a handler chain. PendingRequestManifestFileHandler writes into fileStream and is
        /// given the id and pendingRequests. PreOpenedMetaStreamManager feeds incoming data into
        /// its ManifestStream using chunkCache. A DataHandler wrapped in SimpleDataResponseHandler
        /// is what OpenStream, XmitStreamBlock and XmitComplete reach for this id.
        /// </summary>
        private void PrepareGetManifestHandler(Action<ServerError> callback, long requestId, IFileStream fileStream)
        {
            var handler = new PendingRequestManifestFileHandler(fileStream, callback, requestId, pendingRequests);
            var streamManager = new PreOpenedMetaStreamManager(handler.ManifestStream, handler.OnComplete, chunkCache);
            var dataResponseHandler = new SimpleDataResponseHandler(CreateDataHandler(streamManager));
            pendingRequests.Add(requestId, dataResponseHandler);
        }

        /// <summary>
        /// When there is no connection, this method returns null and GetManifest calls the callback.
        /// </summary>
        private IRemoteServerChannel GetServer()
        {
            // Returns the field read under the lock, null included; the caller keeps that
            // reference even if a disconnect follows.
            lock (this)
            {
                if (remoteServer == null)
                {
                    logger.Trace("Received get manifest request - but connection is lost");
                }
                return remoteServer;
            }
        }

        /// <summary>
        /// Fatal exceptions propagate. Otherwise the pending entry is removed and the caller gets
        /// InternalError; a throwing callback is only logged.
        /// </summary>
        private void SafeHandleManifestException(Action<ServerError> callback, long requestId, Exception e)
        {
            if (ExceptionUtils.IsExceptionFatal(e)) throw e;
            logger.Error(string.Format("Error processing Get Manifest request-id {0}.", requestId), e);
            pendingRequests.Remove(requestId);
            try
            {
                callback(ServerError.InternalError);
            }
            catch (Exception ae)
            {
                logger.Warn("Unhandled error during calback invoke.", ae);
            }
        }

        public void GetPolicy(PolicyIdentifier policyIdentifier, Action<ServerError, DesktopPolicy> callback)
        {
            State.GetPolicy(policyIdentifier, callback);
        }

        /// <summary>
        /// The policy request is driven by RequestPolicyHandler, which is given the id and this
        /// agent; nothing is added to pendingRequests here.
        /// </summary>
        public void StateGetPolicy(PolicyIdentifier policyIdentifier, Action<ServerError, DesktopPolicy> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received GetPolicy:, request-id={0}, policy_id={1}", requestId, policyIdentifier);

            var handler = new RequestPolicyHandler(requestId, policyIdentifier, callback, this);
            handler.Start();
        }

        public void BeginOperation(OperationType type, Action<ServerError> callback)
        {
            State.BeginOperation(type, callback);
        }

        /// <summary>
        /// Snapshot, register and send pattern with the id taken before the connection check. The
        /// reply is completed in OnBeginOperationComplete.
        /// </summary>
        public void StateBeginOperation(OperationType type, Action<ServerError> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received BeginOperation: request-id={0}, type={1}",
                               requestId, type);

            IRemoteServerChannel server;
            lock (this)
            {
                if (remoteServer == null)
                {
                    callback(ServerError.NetworkError);
                    return;
                }
                server = remoteServer;
            }

            try
            {
                if (!RegisterResponseHandler(requestId, new SimpleResponseHandler(callback))) return;

                server.BeginOperation(requestId, type);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) throw;

                pendingRequests.Remove(requestId);
                logger.Error(string.Format("Error processing ReportEvent request-id {0}.", requestId), e);
                try
                {
                    callback(ServerError.InternalError);
                }
                catch (Exception ae)
                {
                    logger.Warn("Unhandled error during calback invoke", ae);
                }
            }
        }

        public void GetMinimalSet(Action<ServerError, ImageArea> callback)
        {
            State.GetMinimalSet(callback);
        }

        public void GetDomainJoinBlob(Action<ServerError, string> callback)
        {
            State.GetDomainJoinBlob(callback);
        }
        
        public void GetBiObject(string objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, object> callback)
        {
            State.GetBiObject(objectName, objectType, imageId, callback);
        }

        /// <summary>
        /// These three requests, and GetBiObject and GetCvdObject below, all follow the same shape:
        /// take an id, log it, then start a dedicated handler object with this agent as its
        /// environment.
        /// </summary>
        public void StateGetMinimalSet(Action<ServerError, ImageArea> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received GetMinimalSet:, request-id={0}", requestId);

            var handler = new RequestMinimalSetHandler(requestId, callback, this);
            handler.Start();
        }

        public void StateGetDomainJoinBlob(Action<ServerError, string> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received GetDomainJoinBlob:, request-id={0}", requestId);

            var handler = new RequestDomainJoinBlobHandler(requestId, callback, this);
            handler.Start();
        }

        public void StateGetBiObject(string objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, object> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received GetBiObject: request-id={0}, name={1}, type={2}, bi={3}", requestId, objectName, objectType, imageId);

            var handler = new RequestBiObjectHandler(requestId, objectName, objectType, imageId, callback, this);
            handler.Start();
        }

        public void GetCvdObject(string objectName, Type objectType, Action<ServerError, object> callback)
        {
            State.GetCvdObject(objectName, objectType, callback);
        }
        
        public void StateGetCvdObject(string objectName, Type objectType, Action<ServerError, object> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received GetCvdObject: request-id={0}, name={1}, type={2}", requestId, objectName, objectType);

            var handler = new RequestCvdObjectHandler(requestId, objectName, objectType, callback, this);
            handler.Start();
        }

        public IProgressToken SetCvdObject(string objectName, object cvdObject, Action<ServerError> callback)
        {
            return State.SetCvdObject(objectName, cvdObject, callback);
        }
        
        /// <summary>
        /// cvdObject must not be null, since its type is logged before anything else. The
        /// controller uses the chunk hash enumerator cache and is returned inside a ProgressToken.
        /// </summary>
        public IProgressToken StateSetCvdObject(string objectName, object cvdObject, Action<ServerError> callback)
        {
            long requestId = GetNextId();
            logger.DebugFormat("Received SetCvdObject: request-id={0}, name={1}, object-type={2}", requestId, objectName, cvdObject.GetType());

            var controller = new SetCvdObjectController(requestId, objectName, cvdObject, this, netEnvironment.ChunkHashEnumeratorCache, callback);
            controller.Start();
            return new ProgressToken(controller);
        }

        /// <summary>
        /// Fetched with remove set to false, because the same controller must still be found by
        /// OnSetCvdObjectComplete.
        /// </summary>
        public void OnSetCvdObjectStarted(long requestId, ServerError status)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<SetCvdObjectController>(requestId, false);
            handler.OnStarted(status);
        }

        public void OnSetCvdObjectComplete(long requestId, ServerError status)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<SetCvdObjectController>(requestId, false);
            handler.OnComplete(status);
        }

        /// <summary>
        /// The handler is not removed from pendingRequests here; the uploadController field is
        /// cleared after the controller has seen the result.
        /// </summary>
        public void OnUploadComplete(long requestId, ServerError status, ImageVersion postVersion)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<UploadController>(requestId, false);
            handler.OnComplete(status, postVersion);
            uploadController = null;
        }

        public void OnSimpleUploadComplete(long requestId, ServerError status)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<SimpleUploadController>(requestId, false);
            handler.OnComplete(status);
        }

        /// <summary>
        /// Removes the GetCvdHandler and passes it the status and PVD info.
        /// </summary>
        public void OnPvdAvailable(long requestId, ServerError status, PvdInfo info)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<GetCvdHandler>(requestId, true);
            handler.OnComplete(status, info);
        }

        /// <summary>
        /// Unlike GetHandler, an id missing from pendingRequests goes through HandleBadRequestId,
        /// so a recently closed id is answered instead of throwing.
        /// </summary>
        public void OnActivate(long requestId, ServerError status)
        {
            status = FixResultStatus(status);

            IResponseHandler handler;
            if (!pendingRequests.TryGetValue(requestId, out handler))
            {
                HandleBadRequestId(requestId);
                return;
            }
            pendingRequests.Remove(requestId);
            handler.OnComplete(status);
        }

        public void OnWebAccessActivationInfo(long requestId, ServerError status,
                                              WebAccessActivationInfo webAccessActivationInfo)
        {
            status = FixResultStatus(status);

            var handler = GetHandler<SimpleResponseHandler<WebAccessActivationInfo>>(requestId, true);
            handler.Callback(status, webAccessActivationInfo);
        }

        public void OnManifestUidAvailable(long requestId, ServerError status, Signature uid)
        {
            logger.DebugFormat("Received manifest ID from the server: {0} (status: {1})", uid, status);
            status = FixResultStatus(status);

            var handler = GetHandler<SimpleResponseHandler<Signature>>(requestId, true);
            handler.Callback(status, uid);
        }

        public void OnBeginOperationComplete(long requestId, ServerError status)
        {
            logger.DebugFormat("BeginOperation completed with status: {0}", status);
            status = FixResultStatus(status);

            var handler = GetHandler<SimpleResponseHandler>(requestId, true);
            handler.Callback(status);
        }
        
        public void OnAbortDownload(long requestId, ServerError status)
        {
            status = FixResultStatus(status);

            GetHandler<SimpleResponseHandler>(requestId, true).OnComplete(status);
        }

        /// <summary>
        /// Throws InvalidRequestIdException for a missing id without consulting ClosedRequests. The
        /// cast happens before removal, so an entry of the wrong type throws InvalidCastException
        /// and stays registered.
        /// </summary>
        private T GetHandler<T>(long requestId, bool remove) where T : IResponseHandler
        {
            IResponseHandler handler;
            if (!pendingRequests.TryGetValue(requestId, out handler))
            {
                throw new InvalidRequestIdException(requestId);
            }
            var typedHandler = (T)handler;
            if (remove) pendingRequests.Remove(requestId);
            return typedHandler;
        }

        /// <summary>
        /// A failed status is ignored. If "overwriteServerSettings" is set to "true", local
        /// settings win; bool.Parse throws FormatException for a value other than true or false.
        /// Otherwise server entries are written locally, the channel reloads its config, the
        /// environment is refreshed with the previous values for rollback, the peer cache manager
        /// is rebuilt, and everything is persisted.
        /// </summary>
        public void OnConfigurationAvailable(long requestId, ServerError status, ServerConfiguration config)
        {
            status = FixResultStatus(status);
            logger.DebugFormat("Received configuration from the server, status={0}, request-id={1}", status, requestId);
            if (!status.IsSuccess) return;

            if (ConfigEnvironment.HasConfigString("overwriteServerSettings") &&
                bool.Parse(ConfigEnvironment.GetConfigString("overwriteServerSettings")))
            {
                logger.DebugFormat("'overwriteServerSettings' is set to true, ignoring server config");
                return;
            }
            // Returns the previous local values of the entries the server changed, which
            // RefreshEnvironmentConfigs needs for rollback.
            var updatedConfigEntries = UpdateLocalConfiguration(config);
            remoteServer.ReloadConfig(new StandaloneConfigEnvironmentProvider());
            RefreshEnvironmentConfigs(updatedConfigEntries);
            // Builds and starts a new manager from the updated "branchReflectorsList" value.
            peerCacheAgentManager = CreateBranchCastingAgent();
            PersistConfigurations();
        }

        /// <summary>
        /// Fills "branchReflectorCacheDrive" with the drive letter of Environment.SystemDirectory
        /// when the key is missing or has a null value.
        /// </summary>
        private void PatchMissingConfiguration()
        {
            if (!ConfigEnvironment.HasConfigString("branchReflectorCacheDrive") ||
                ConfigEnvironment.GetConfigString("branchReflectorCacheDrive", null) == null)
            {
                configProvider.SetConfigString("branchReflectorCacheDrive", StringUtils.GetDriveLetter(Environment.SystemDirectory).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }


        /// <summary>
        /// Patching runs first so the stored configuration always contains a cache drive.
        /// </summary>
        private void PersistConfigurations()
        {
            PatchMissingConfiguration();
            configProvider.StoreConfiguration();
        }

        /// <summary>
        /// The parameter holds the previous values of the changed entries. If reloading fails with
        /// BranchReflectorCacheException, the error is logged, a critical client event is reported,
        /// and the previous cache drive is written back. The net shaper is reinitialized in both
        /// cases.
        /// </summary>
        private void RefreshEnvironmentConfigs(ServerConfiguration oldConfig)
        {
            try
            {
                agentEnvironment.ReloadConfig(oldConfig);
            }
            catch (BranchReflectorCacheException e)
            {
                logger.Error("Failed to change branch reflector cache drive. BranchReflector will be disabled.", e);
                ReportEvent(EventType.Clients, EventSeverity.Critical, 20171, 999, e.Message, TimeSpan.Zero,
                            (ServerError error) => { });
                // GetConfigString is called on the previous-values set, which contains the key
                // only if it existed locally before the server changed it.
                string oldbranchReflectorCacheDrive = oldConfig.GetConfigString("branchReflectorCacheDrive");
                configProvider.SetConfigString("branchReflectorCacheDrive", oldbranchReflectorCacheDrive);
            }
            agentEnvironment.ReinitNetShaper();
        }

        /// <summary>
        /// Saves a previous value only when the key already existed, then overwrites. Example:
        /// local a=1, server sends a=2 and b=3; the provider ends with a=2 and b=3, and {a=1} is
        /// returned.
        /// </summary>
        private ServerConfiguration UpdateLocalConfiguration(ServerConfiguration config)
        {
            IList<ServerConfigurationEntry> oldEntries = new List<ServerConfigurationEntry>(config.Entries.Count());
            foreach (var entry in config.Entries)
            {
                var name = entry.Name;
                var value = entry.Value;
                logger.TraceFormat("Config entry: {0}={1}", name, value);
                if (configProvider.HasConfigString(name))
                {
                    oldEntries.Add(new ServerConfigurationEntry
                    {
                        Name = name,
                        Value = configProvider.GetConfigString(name),
                    });
                }

                configProvider.SetConfigString(name, value);
            }

            // For external connections the reflector is paused after the server entries are
            // applied, so a server value cannot turn it back on.
            if (External)
            {
                configProvider.SetConfigString("pauseBranchReflector", "true");
            }
            
            return new ServerConfiguration(oldEntries.ToArray());
        }

        /// <summary>
        /// Does not remove the handler; it must implement IPrepareHandler or the cast throws. An id
        /// missing from pendingRequests goes through HandleBadRequestId.
        /// </summary>
        public void OnPrepareResponse(long requestId, ServerError status, bool manifestExists)
        {
            status = FixResultStatus(status);
            logger.TraceFormat("Got on prepare response for request: {0} with status: {1}. Manifest {2}", requestId ,status, manifestExists ? "exists" : "does not exist");

            IResponseHandler handler;
            if (!pendingRequests.TryGetValue(requestId, out handler))
            {
                HandleBadRequestId(requestId);
                return;
            }
            var prepareHandler = (IPrepareHandler)handler;
            prepareHandler.OnPrepareResponse(status, manifestExists);
        }

        /// <summary>
        /// Same lookup as OnActivate: an id missing from pendingRequests goes through
        /// HandleBadRequestId, and a found handler is removed before it is completed.
        /// </summary>
        public void OnEventReported(long requestId, ServerError status)
        {
            status = FixResultStatus(status);

            IResponseHandler handler;
            if (!pendingRequests.TryGetValue(requestId, out handler))
            {
                HandleBadRequestId(requestId);
                return;
            }
            pendingRequests.Remove(requestId);
            handler.OnComplete(status);
        }

        /// <summary>
        /// This notification has no request id, so it always goes to the one tracked manifest
        /// upload.
        /// </summary>
        public void OnProgressUpdate(long byteCount, long fileCount)
        {
            uploadController.UpdateDedupProgress(byteCount, fileCount); //one client at a time :(
        }

        /// <summary>
        /// Completes the handler registered by RefreshReflectorList and removes it.
        /// </summary>
        public void OnReflectorsAvailable(long requestId, ServerError status, AgentInformation[] reflectors, bool noFallback)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<BranchReflectorsListResponseHandler>(requestId, true);
            handler.OnComplete(status, reflectors, noFallback);
        }

        public void OnBiInfoAvailable(long requestId, ServerError status, BiInfo[] biInfos)
        {
            status = FixResultStatus(status);
            var handler = GetHandler<SimpleResponseHandler<BiInfo[]>>(requestId, true);
            handler.Callback(status, biInfos);
        }

        public void OnGatewayRegistrationComplete(ServerError status, string logOnMessage)
        {
        }

        #endregion

        /// <summary>
        /// Raises RestartCall synchronously with null args. Unlike NetworkDisconnect, subscriber
        /// exceptions propagate.
        /// </summary>
        public void Restart()
        {
            var handler = RestartCall;
            if (handler != null)
            {
                handler(this, null);
            }
        }

        #region IRemoteAgent

        public bool IsShutdown { get; private set; }

        public Signature LastManifestId
        {
            get { return lastUploadedManifestId; }
        }

        /// <summary>
        /// Records the manifest id and clears the resume flag, so the next upload cannot resume.
        /// </summary>
        public void ResetUploadState(Signature manifestId)
        {
            lastUploadedManifestId = manifestId;
            UploadCanResume = false;
        }

        public bool UploadCanResume { get;set; }
        public IRemoteServerChannel Server { get { return remoteServer; } }
        public IFileSystem AgentFileSystem { get { return agentEnvironment.AgentFileSystem; } }
        /// <summary>
        /// Mirrors ProcessSingleDownload: only non-FileRestore downloads set the on-demand
        /// controller, so only they clear it.
        /// </summary>
        public void MarkDownloadComplete(ImageType imageType)
        {
            if (imageType != ImageType.FileRestore)
            {
                activeDownloadController = null;
            }
        }

        /// <summary>
        /// Returns the cache only when "useClientChunkStoreCache" exists and parses as true;
        /// bool.Parse throws FormatException for any other text.
        /// </summary>
        public IChunkStoreCache ChunkCache
        {
            get
            {
                if (ConfigEnvironment.HasConfigString("useClientChunkStoreCache") &&
                    bool.Parse(ConfigEnvironment.GetConfigString("useClientChunkStoreCache")))
                {
                    return chunkCache;
                }
                return null;
            }
        }
        public IFileInfoCache FileInfoCache { get { return GetSignatureCache(); } }

        public long ActiveDeviceId { get; private set; }
        /// <summary>
        /// Shared by every request kind. Ids are unique and increasing for the life of the agent,
        /// so a new request never reuses an id still held in ClosedRequests.
        /// </summary>
        private long GetNextId()
        {
            return Interlocked.Increment(ref runningId);
        }

        /// <summary>
        /// Opens the file as plain data and stores each chunk from the chunk hash enumeration into
        /// the chunk cache, reading from the open file. A chunk that fails to store is logged and
        /// the loop continues. Any exception abandons the file with a debug log.
        /// </summary>
        private void FillChunkStoreCache(IFileOpener fileSystem, FileEntry fileEntry)
        {
            string path = fileEntry.Path;
            logger.TraceFormat("Filling chunk store cache from offline file {0} with size {1}", path,fileEntry.Size);
            try
            {
                using (var file = fileSystem.OpenFileRead(new FileProperties(){path = path, type = FileType.PlainData}))
                {
                    // A null stream means no previous version of the file is available, so the
                    // file is skipped without an error.
                    if (file == null)
                    {
                        logger.VerboseFormat("Previous version of the file is not available: {0}", path);
                        return;
                    }
                    // The hashes are enumerated with a default Signature passed as the third
                    // argument.
                    foreach (var chunk in netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(fileSystem, path, default(Signature)))
                    {
                        var chunkCopy = new ChunkInfo(chunk);
                        // BlockingStore returns only after the write, so chunks are stored one at
                        // a time in enumeration order.
                        var ioStatus = chunkCache.BlockingStore(chunk, file);
                        if (!ioStatus.IsSuccess)
                        {
                            logger.WarnFormat(
                                "Failed to store chunk in chunk cache, file: {0}, chunk: {1}, status: {2}", path, chunkCopy,
                                ioStatus);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("Unable to add {0} to the cache: {1}", path, e.Message);
            }
        }

        /// <summary>
        /// Maps server codes onto the ones callers expect. FileNotFound comes back as a fresh
        /// FileNotFound, and ThresholdExceeded (server busy) becomes Deferred. Every other status
        /// passes through unchanged.
        /// </summary>
        private static ServerError FixResultStatus(ServerError status)
        {
            if (status.ErrorCode == ServerError.Code.FileNotFound)
            {
                return new ServerError(ServerError.Code.FileNotFound);
            }
            if (status.ErrorCode == ServerError.Code.ThresholdExceeded)
            {
                return new ServerError(ServerError.Code.Deferred);
            }
            return status;
        }

        public IDataHandler CreateDataHandler(IStreamManager streamManager)
        {
            return new DataHandler(streamManager, CreateExecutionController(), false);
        }

        public IExecutionController CreateExecutionController()
        {
            return agentEnvironment.CreateExecutionController();
        }
        
        public IFileConstructor CreateFileConstructor(IFileCreator writeableFileSystem, FileConstructionCompleted fileConstructionCompleted, IInternalDedupDictionary internalDedupDictionary)
        {
            return new FileConstructor(writeableFileSystem, fileConstructionCompleted, internalDedupDictionary,
                                       netEnvironment.FileInfoCache, netEnvironment, new EmptyWriteOnlyDedupIndex(null));
        }

        public IOnDemandFileConstructor CreateOnDemandFileConstructor(IFileCreator writeableFileSystem, FileConstructionCompleted fileConstructionCompleted)
        {
            return new OnDemandFileConstructor(writeableFileSystem, fileConstructionCompleted, null,
                                               netEnvironment.FileInfoCache);
        }

        public IPeerCacheAgentManager PeerCacheAgentManager { get { return peerCacheAgentManager; } }
        /// <summary>
        /// Always wraps the given creator in AgentDownloadFileCreator. When caching is allowed and
        /// the reflector is active, that result is wrapped again in a ProxyFileCreator over the
        /// reflector's Cache.
        /// </summary>
        public IFileCreator GetDownloadFileCreator(IFileCreator fileCreator, bool allowCache)
        {
            var properFileCreator = new AgentDownloadFileCreator(fileCreator);
            if (allowCache && branchReflectorServer.Active)
            {
                return new ProxyFileCreator(properFileCreator, branchReflectorServer.Cache);
            }
            else
            {
                return properFileCreator;
            }
        }

        public IThreadSevices ThreadServices { get { return agentEnvironment.ThreadServices; } }

        /// <summary>
        /// Blocks the calling thread until the reflector list reply arrives or the failure callback
        /// fires.
        /// </summary>
        private void SyncReflectorList(IPeerCacheAgentManager peerCacheAgentManager)
        {
            var wait = new Synchronizer();
            RefreshReflectorList(wait.NotifyComplete, peerCacheAgentManager);
            wait.BlockUntilNotifyComplete();
        }

        /// <summary>
        /// The handler receives the config provider, peer cache utils, the target manager and the
        /// callback. The reply is completed in OnReflectorsAvailable. Non-fatal exceptions,
        /// including a missing channel, end with InternalError.
        /// </summary>
        public void RefreshReflectorList(Action<ServerError> callback, IPeerCacheAgentManager peerCacheAgentManager)
        {
            try
            {
                long requestId = GetNextId();
                var handler = new BranchReflectorsListResponseHandler(configProvider, peerCacheUtils, peerCacheAgentManager, callback);

                // When registration fails, RegisterResponseHandler has already completed the
                // handler with NetworkError before this branch runs.
                if(!RegisterResponseHandler(requestId, handler))
                {
                    callback(ServerError.InternalError);
                    return;
                }

                remoteServer.GetActiveReflectors(requestId);
            }
            catch(Exception e)
            {
                if(ExceptionUtils.IsExceptionFatal(e)) throw;

                logger.Warn("Unable get latest proxy list from the server", e);
                callback(ServerError.InternalError);
            }
        }
        /// <summary>
        /// Read from configuration on every access, so a changed "netBlockSize" applies to the next
        /// transfer.
        /// </summary>
        public int XmitBlockSize { get { return ConfigEnvironment.GetConfigNumericInt("netBlockSize", DefaultNetBlockSize); } }

        /// <summary>
        /// Adds the handler only while a channel is attached, under the same lock HandleDisconnect
        /// uses to copy and clear pending requests, so no handler can slip in after that clear.
        /// Otherwise the handler is completed with NetworkError at once and false is returned;
        /// callers then just return.
        /// </summary>
        public bool RegisterResponseHandler(long id, IResponseHandler handler)
        {
            lock (this)
            {
                if (remoteServer != null)
                {
                    pendingRequests.Add(id, handler);
                    return true;
                }
            }
            // Completion runs outside the lock, so a handler's callback can start another request
            // without holding lock(this).
            handler.OnComplete(ServerError.NetworkError);
            return false;
        }

        /// <summary>
        /// Removes the handler. Ids closed with a failure are remembered for a while; ids closed
        /// successfully are forgotten immediately, so a late message for them throws
        /// InvalidRequestIdException.
        /// </summary>
        public void UnregisterResponseHandler(long id, ServerError status)
        {
            lock (this)
            {
                pendingRequests.Remove(id);
                if (!status.IsSuccess)
                {
                    closedRequests.AddRequest(id, status);
                }
            }
        }

        /// <summary>
        /// Keeps failed request ids with an expiry time taken from "transactionTimeWaitPeriod" (5
        /// seconds by default). minimalExpirationTime lets CleanRequests skip scanning until the
        /// earliest entry has expired. Example: entries added at t=0 and t=2 give a minimum of 5; a
        /// cleanup at t=4 returns at once; at t=6 the first entry is removed and the minimum
        /// becomes 7.
        /// </summary>
        private class ClosedRequests
        {
            private const uint DefaultTimeWaitSec = 5;

            private readonly IDictionary<long, ClosedRequest> closedRequests = new SyncDictionary<long, ClosedRequest>();
            /// <summary>
            /// Starts at MaxValue, so cleanup does nothing while the set is empty.
            /// </summary>
            private DateTime minimalExpirationTime = DateTime.MaxValue;

            public void AddRequest(long requestId, ServerError closeStatus)
            {
                // Purges before adding, so every add also bounds the set's growth.
                CleanRequests();
                // The period is read from configuration on each add, so a change applies to
                // requests closed afterwards.
                var clearPeriod = ConfigEnvironment.GetConfigNumericUint("transactionTimeWaitPeriod", DefaultTimeWaitSec);
                DateTime expirationTime = DateTime.Now.AddSeconds(clearPeriod);
                if (minimalExpirationTime > expirationTime)
                {
                    minimalExpirationTime = expirationTime;
                }
                // Uses the indexer, so closing the same id again replaces its expiry and status.
                closedRequests[requestId] = new ClosedRequest(expirationTime, closeStatus);
            }

            public void CleanRequests()
            {
                DateTime now = DateTime.Now;
                // Cheap early exit: nothing can have expired before the earliest recorded expiry.
                if (minimalExpirationTime > now)
                {
                    return;
                }
                DateTime newMinimalExpirationTime = DateTime.MaxValue;
                IList requestsToRemove = new List<long>();
                // The dictionary instance is locked for the whole scan and removal, so entries are
                // not removed during another CleanRequests pass.
                lock (closedRequests)
                {
                    foreach (var request in closedRequests)
                    {
                        var expirationTime = request.Value.ExpirationTime;
                        // An entry expiring exactly now is kept until the next pass and counts
                        // toward the new minimum.
                        if (expirationTime < now)
                        {
                            requestsToRemove.Add(request.Key);
                        }
                        else
                        {
                            if (newMinimalExpirationTime > expirationTime)
                            {
                                newMinimalExpirationTime = expirationTime;
                            }
                        }
                    }
                    foreach (long request in requestsToRemove)
                    {
                        closedRequests.Remove(request);
                    }
                    minimalExpirationTime = newMinimalExpirationTime;
                }
            }

            public bool TryGetValue(long requestId, out ClosedRequest request)
            {
                return closedRequests.TryGetValue(requestId, out request);
            }

        }

        /// <summary>
        /// Immutable pair of expiry time and the status the request closed with; HandleBadRequestId
        /// sends that status back to the server.
        /// </summary>
        private struct ClosedRequest
        {
            private readonly DateTime expirationTime;
            private readonly ServerError status;

            public ClosedRequest(DateTime expirationTime, ServerError status)
            {
                this.expirationTime = expirationTime;
                this.status = status;
            }

            public DateTime ExpirationTime { get { return expirationTime; } }
            public ServerError CloseStatus{get { return status; }}
        }
    }

    #endregion
}
