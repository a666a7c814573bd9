/*
 * Handles every request a connected client or the management side makes of this server node. It
 * covers authentication and connection tracking, delivery of configuration, policy, manifests and
 * metadata objects, upload and download preparation with throttling, streaming data forwarding,
 * activation, branch reflector lists, and disconnection. Most public request methods take the
 * per-connection IServerConnector and a requestId, and answer through context.Callback with a
 * ServerError status. A Prepare*, Get* or on-demand call stores a request object in the context
 * with SetRequestState. The later streaming calls (OpenStream, XmitStreamBlock, XmitComplete,
 * Upload, Download) look that object up by requestId, so they depend on the preparing call having
 * run first. Client admission is tied to capacity: the server unpublishes itself when the node's
 * MaxConnections is reached and republishes when a removed client frees a slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.OfflineDomainJoin;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Management.Common;
using Ralsalia.Net;
using Ralsalia.Net.BranchReflector;
using Ralsalia.Net.Client;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.DataStructures;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Server.Database;
using Ralsalia.Server.Server.Download;
using Ralsalia.Server.Server.Download.Drivers;
using Ralsalia.Server.Server.RequestStates;
using Ralsalia.Server.Server.Upload;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Main server implementation.
    /// Accepts incoming connections and dispatches upon request.
    /// </summary>
    public class ServerCore : ILocalServer
    {
        #region Fields

        /// <summary>
        /// Context attribute key under which the client's UserProfiles are stored at authentication
        /// and on characteristics updates. ConfirmCommit reads it back and casts it to
        /// UserProfile[] before updating the CVD users.
        /// </summary>
        private const string PvdUserProfilesAttribute = "UserProfiles";
        /// <summary>
        /// Temp-area manifest names used by CompleteIfManifestExists to decide whether an
        /// interrupted upload can resume. A lone "new" manifest is promoted to the "old" name
        /// before the comparison.
        /// </summary>
        private const string OldTransferManifestName = "OldTransferMan.man";
        private const string NewTransferManifestName = "NewTransferMan.man";
        /// <summary>
        /// Name of the manifest file read from a BI or machine file system when a manifest download
        /// is started.
        /// </summary>
        private const string ManifestFileName = "manifest";

        /// <summary>
        /// activityLogger only receives short per-CVD milestone lines ("PrepUpload start", "Upload
        /// start") keyed by PvdId, separate from the diagnostic log.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerCore));
        private static readonly ILogger activityLogger = LogFactory.GetActivityLogger();
        
        /// <summary>
        /// Process-wide singleton counter set. This class uses it for active upload and download
        /// counts, throttling counters, and the transport byte counters that NetCounter subscribes
        /// to.
        /// </summary>
        private static readonly StatManager<Ralsalia.Common.Stat.CounterNames> statMgr = StatManager<Ralsalia.Common.Stat.CounterNames>.Instance;
        /// <summary>
        /// Static, yet assigned in the constructor, so each new ServerCore replaces the instance
        /// and subscribes the new one to the four transport byte counters.
        /// </summary>
        private static NetworkCounterOperations NetCounter;

        private readonly Guid storageId;
        private readonly IServerStorageAdapter serverStorageAdapter;
        /// <summary>
        /// Upload and BI-download throttles, each built from a pair of config key names.
        /// UploadThrottleHandler acquires upload handles; AquireBiThrottleHandle and
        /// ReleaseDownloadBiThrottleHandler acquire and return BI-download handles.
        /// </summary>
        private readonly IThrottleManager uploadThrotlleManager;
        private readonly IThrottleManager biThrotlleManager;
        /// <summary>
        /// Built once in the constructor with four entries. AbortDownload answers InternalError for
        /// any AbortDownloadType that is not a key here.
        /// </summary>
        private readonly Dictionary<AbortDownloadType, AbortDownloadHandler> abortHandlers;
        private readonly NetRateMonitor netRateMonitor;
        private readonly IServerEnvironment environment;
        private readonly IConnectedClientsTracker connectedClientsTracker;
        /// <summary>
        /// Transfer block size in bytes. It is passed to every DataTransferer created here and to
        /// DownloadManager.TransferData, so a change through BlockSize only affects transfers
        /// started afterwards.
        /// </summary>
        private int blockSize;
        /// <summary>
        /// Null when the single-argument constructor is used; TryRestartServer does nothing in that
        /// case.
        /// </summary>
        private readonly Action restartCall;

        #region BlockDiff defaults

        /// <summary>
        /// Setter changes the block size read by transfers that start after the change; running
        /// transfers keep the size they were built with.
        /// </summary>
        public int BlockSize
        {
            get { return blockSize; }
            set { blockSize = value; }
        }

        #endregion

        #region Connectivity Information Parameters

        /// <summary>
        /// Actual Number of connected clients.
        /// </summary>
        public int NumConnectedClients
        {
            // Read live from the tracker on each access. CanConnectMoreClients compares it against
            // the server node's MaxConnections.
            get { return connectedClientsTracker.ConnectedClientsCount; }
        }

        #endregion

        #region Server General Environment information

        /// <summary>
        /// Allow access to the hosting environment.
        /// </summary>
        public IServerEnvironment Environment
        {
            get { return environment; }
        }

        /// <summary>
        /// Cached storage provider.
        /// </summary>
        public IStorage Storage
        {
            get { return environment.Storage; }
        }

        /// <summary>
        /// Provider of Event logging.
        /// </summary>
        public IEventLogger EventLogger
        {
            get { return environment.EventLogger; }
        }

        private IServerCommonEnvironment ServerCommonEnvironment
        {
            get { return environment.ServerCommonEnvironment; }
        }

        private ICommonStorageOperations CommonStorageOperations
        {
            get { return environment.CommonStorageOperations; }
        }

        public ICvdUtils CvdUtils { get; private set; }

        /// <summary>
        /// Reads environment.ConnectedClientsTracker on every access, while the
        /// connectedClientsTracker field holds the instance taken once in the constructor.
        /// </summary>
        public IConnectedClientsTracker ConnectedClientsTracker
        {
            get { return environment.ConnectedClientsTracker; }
        }
        #endregion

        #endregion

        /// <summary>
        /// Handles dumping runtime information of the server.
        /// </summary>
        /// <param name="parameters">Dump infomation parameters that should control what the server should dump.</param>
        public void DumpInfo(string parameters)
        {
            ServerInfoDumper.DumpInfo(environment.GlobalFileSystem, parameters, connectedClientsTracker);
        }

        #region Constructor

        /// <param name="environment">Server hosting environment.</param>
        public ServerCore(IServerEnvironment environment)
            : this(environment, null)
        {
        }

        /// <param name="environment">Server hosting environment.</param>
        /// <param name="restartCall">in/out method to restart current process</param>
        public ServerCore(IServerEnvironment environment, Action restartCall)
        {
            // Every dependency is taken from the hosting environment here, so the environment must
            // be fully built before a ServerCore is created.
            this.environment = environment;
            this.restartCall = restartCall;
            // The strings are config key names, not values: the first names the concurrency limit
            // and the second the file-count threshold for each throttle.
            uploadThrotlleManager = new ThrottleManager("maxConcurrentUploadClients", "uploadFileThreshold");
            biThrotlleManager = new ThrottleManager("layerDownloadCredits", "downloadBiFileThreshold");
            connectedClientsTracker = environment.ConnectedClientsTracker;

            // Monitors network rates using the server's scheduler and the same tracker this class
            // uses to admit clients; StopNetMonitoring disposes it.
            netRateMonitor = new NetRateMonitor(environment.ServerCommonEnvironment, environment.ServerCommonEnvironment.Scheduler, connectedClientsTracker);

            serverStorageAdapter = environment.ServerStorageAdapter;
            storageId = environment.StorageId;

            // Default block size is 16384 bytes when "netBlockSize" is not configured.
            blockSize = (int)ConfigEnvironment.GetConfigNumericUint("netBlockSize", 16384u);
            CvdUtils = environment.CvdUtils;

            // One handler per abort kind: image download, restore, rebase and provisioning.
            // AbortDownload looks them up by the client-supplied type.
            abortHandlers = new Dictionary<AbortDownloadType, AbortDownloadHandler>
                                {
                                    {AbortDownloadType.DownloadImage, new AbortDownloadImageHandler()},
                                    {AbortDownloadType.Restore, new AbortRestoreHandler()},
                                    {AbortDownloadType.Rebase, new AbortRebaseHandler()},
                                    {AbortDownloadType.Provisioning, new AbortProvisioningHandler()}
                                };
         
            // Routes the compressed and uncompressed transport byte counters for both directions
            // into NetCounter.
            NetCounter = new NetworkCounterOperations(environment);
            statMgr.Subscribe(Ralsalia.Common.Stat.CounterNames.TransportUncompressedBytesReceived, NetCounter);
            statMgr.Subscribe(Ralsalia.Common.Stat.CounterNames.TransportCompressedBytesReceived, NetCounter);
            statMgr.Subscribe(Ralsalia.Common.Stat.CounterNames.TransportUncompressedBytesSent, NetCounter);
            statMgr.Subscribe(Ralsalia.Common.Stat.CounterNames.TransportCompressedBytesSent, NetCounter);
        }

        #endregion
        #region Authentication

        /// <summary>
        /// Initializes security context after authentication, includes device registration.
        /// </summary>
        public void Authenticate(IServerConnector context, long requestId, ContainerCharacteristics characteristics, AgentInformation agentInfo)
        {
            // Capacity is checked before any identity work. When the node row is missing or the
            // server is full, the server unpublishes itself, disconnects this client and clears
            // its DeviceId. No OnAuthenticateComplete reply is sent on this path, and the cleared
            // DeviceId makes Disconnect skip the client later.
            if (!CanConnectMoreClients())
            {
                environment.Publisher.Unpublish();
                context.DisconnectClient(TerminationSource.Network, () => { });
                context.DeviceId = null;
                return;
            }

            // Collects the five identity values the authenticator can match a device on. Only the
            // first three decide whether the request is usable at all.
            var auth = new ContainerAuthenticationInfo
            {
                HardwareId = ContainerCharacteristicsUtils.GetHardwareIdFrom(characteristics),
                Bios = ContainerCharacteristicsUtils.GetBiosFrom(characteristics),
                AutoGeneratedId = ContainerCharacteristicsUtils.GetUniqueIdFrom(characteristics),
                RvmInstanceId = ContainerCharacteristicsUtils.GetInstanceIdFrom(characteristics),
                RvmSourceId = ContainerCharacteristicsUtils.GetRvmSourceIdFrom(characteristics)
            };

            logger.InfoFormat("Client authentication request, container characteristics: info: [{0}], token={1}, request-id={2}", auth, characteristics.ContainerId, requestId);
            logger.TraceFormat("\tGot Agent Info={0}:", agentInfo);

            // A device that supplies none of the generated id, hardware id or BIOS serial cannot
            // be identified. It gets an InvalidParameter reply and a critical event instead of
            // authentication.
            if (!MachineIdsAvailable(auth))
            {
                AuthenticateWithInvalidParameters(context, requestId, characteristics);
                return;
            }

            AuthenticateWithValidParameters(context, requestId, characteristics, agentInfo, auth);
        }
        private static bool MachineIdsAvailable(ContainerAuthenticationInfo auth)
        {
            if (string.IsNullOrEmpty(auth.AutoGeneratedId)
                && string.IsNullOrEmpty(auth.HardwareId)
                && string.IsNullOrEmpty(auth.Bios))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Reads this server's node row from the database on every call. It returns false when the
        /// row is missing or the connected count has reached MaxConnections; for example, with a
        /// limit of 100, a count of 99 admits a client and 100 does not. Authenticate, the
        /// post-connect check, PublishServerIfNeeded and UnpublishServerIfNeeded all rely on it.
        /// </summary>
        private bool CanConnectMoreClients()
        {
            ServerNode node = serverStorageAdapter.GetServerNodeById(environment.ServerCommonEnvironment.ServerId);
            if (node == null)
            {
                logger.ErrorFormat("CanConnectMoreClients: failed to locate server in the database. Server ID: {0}", ServerCommonEnvironment.ServerId);
                return false;
            }

            // Uses >= so that reaching the limit exactly already closes admission.
            if (NumConnectedClients >= node.MaxConnections)
            {
                logger.DebugFormat("CanConnectMoreClients: exceeding maximum connections limit. Connected-clients: {0}, Max-connections: {1}.", NumConnectedClients, node.MaxConnections);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires an authenticated context, since DeviceId is dereferenced at once. All database
        /// work runs in one update session: replace characteristics, refresh AD groups when
        /// supplied, save, report a name change, and refresh the CVD user when the container is
        /// assigned.
        /// </summary>
        public void UpdateContainerCharacteristics(IServerConnector context,
            ContainerCharacteristics characteristics)
        {
            logger.TraceFormat("Got UpdateContainerCharacteristics for device {0}.", context.DeviceId.Id);
            // The lambda returns null for an unknown container, and that null is what triggers the
            // disconnect below.
            Container container = Storage.RunUpdate(session =>
            {
                Container cont = session.Get<Container>(context.DeviceId.Id);
                if (cont != null)
                {
                    // The machine name is read before and after the characteristics are replaced,
                    // so a rename reported by the client can be detected within the same session.
                    string prevMachineName = cont.MachineName;
                    cont.Characteristics = characteristics;
                    if (characteristics.ComputerActiveDirectoryGroups != null)
                    {
                        CommonStorageOperations.UpdateAdGroups(session, context.DeviceId, characteristics.ComputerActiveDirectoryGroups);
                    }
                    session.Save(cont);
                    string newName = cont.MachineName;
                    if (newName != null)
                    {
                        // No event when there was no previous name or the name is unchanged. For
                        // example, null to "PC1" is silent, while "PC1" to "PC2" reports
                        // NAME_CHANGED as a warning.
                        if (prevMachineName != null && !newName.Equals(prevMachineName))
                        {
                            environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(cont.ContainerId.Id, cont.PvdId != null ? cont.PvdId.Id : (long?)null, null, null, EventSeverity.Warning, ServerEventMajorCode.NAME_CHANGED,
                                ServerEventMinorCode.FROM_A_TO_B, prevMachineName, newName);
                        }
                    }
                    // Only containers assigned to a CVD have a CVD user record to refresh.
                    if (cont.PvdId != null)
                    {
                        CommonStorageOperations.UpdateCvdUser(session, cont.PvdId);
                    }
                }
                return cont;
            });

            // An update for a device the database does not know ends the connection instead of
            // answering.
            if (container == null)
            {
                logger.ErrorFormat("UpdateContainerCharacteristics failed. Device {0} not found. Disconnecting device.", context.DeviceId.Id);
                DisconnectClient(context.DeviceId, TerminationSource.Network, () => { });
                return;
            }

            // Runs only after a successful update, so the stored profiles match what was written
            // to the database.
            context.SetAttribute(PvdUserProfilesAttribute, characteristics.UserProfiles);
        }

        /// <summary>
        /// Runs authentication in this order: authenticate when the context has no DeviceId yet,
        /// store user profiles, enforce server stickiness, then register the client. The success
        /// reply is sent from the ConnectClient callback, which may run after an older connection
        /// of the same device has been dropped. Remote storage failures answer
        /// RemoteStorageNotAvailable, fatal exceptions propagate, and anything else answers
        /// InternalError.
        /// </summary>
        private void AuthenticateWithValidParameters(IServerConnector context, long requestId, ContainerCharacteristics characterisitics, AgentInformation agentInfo, ContainerAuthenticationInfo auth)
        {
            try
            {
                IDeviceAuthenticator authenticator = environment.CreateDeviceAuthenticator();
                // A context that already carries a DeviceId skips the authenticator and goes
                // straight to profile storage and the stickiness check.
                if (context.DeviceId == null)
                {
                    Result authenticationResult = authenticator.Authenticate(characterisitics, auth, agentInfo);
                    if (!ProcessAuthResult(requestId, authenticationResult, context))
                        return;
                }
                // Stored before the stickiness check, so the attribute is set even when the client
                // is then told to retry.
                context.SetAttribute(PvdUserProfilesAttribute, characterisitics.UserProfiles);

                // When the database assigns the device to another server, a DisconnectClient
                // message is queued to that server, keyed by its id with the device id as an
                // invariant-culture string. The client is told to retry authentication and is not
                // registered here.
                var storedDevice = serverStorageAdapter.GetDevice(context.DeviceId);
                if (storedDevice != null && storedDevice.ServerID != null 
                    && (storedDevice.ServerID != ServerCommonEnvironment.ServerId))
                {
                    // keep the sticky reinforcement.
                    logger.DebugFormat("Client is connected to a different server ({0}). notifying server, and telling client to retry.", storedDevice.ServerID);
                    IMessageEnqueuer enqueuer = ServerCommonEnvironment.CreateMessageEnqueuer();
                    enqueuer.EnqueueMessage(MessageType.DisconnectClient, (int)(storedDevice.ServerID), context.DeviceId.Id.ToString(CultureInfo.InvariantCulture));
                    context.Callback.OnAuthenticateComplete(requestId, ServerError.RetryAuthenticate, null);
                    return;
                }
                
                // The callback runs once any previous connection of the same device has been
                // disconnected, or at once when there was none. It re-checks capacity, because
                // this client may have filled the last slot; if so the server unpublishes itself.
                // It then records connection info and external state and sends the success reply.
                bool clientAdded = ConnectClient(context, () =>
                {
                    if (!CanConnectMoreClients())
                    {
                        environment.Publisher.Unpublish();
                    }

                    UpdateConnectionInfoAndSubscribeToBandwidthManagement(context, agentInfo, characterisitics);
                    serverStorageAdapter.UpdateContainerExternalState(context.DeviceId, agentInfo.IsExternal);

                    ServerInfo serverInfo = GetServerInfo(DateTime.Now);
                    var okInfo = new AuthenticationInfo(serverInfo, context.DeviceId, (long)storedDevice.Token);
                    context.Callback.OnAuthenticateComplete(requestId, ServerError.Success, okInfo);
                    // A pending sysreport token makes the client upload a system report right
                    // after authenticating.
                    if (storedDevice.SysreportToken != null)
                    {
                        context.Callback.CollectSysReport((long)storedDevice.SysreportToken);
                    }
                });

                // ConnectClient returns false when the tracker reports this context as already
                // registered, so the client is told it is already authenticated.
                if (!clientAdded)
                {
                    context.Callback.OnAuthenticateComplete(requestId, new ServerError(ServerError.Code.AlreadyAuthenticated), null);
                }
            }
            catch (RemoteStorageException e)
            {
                // Storage unavailability gets its own status so the client can tell it apart from
                // an internal failure.
                HandleAuthenticateException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate; every other exception becomes an InternalError
                // reply.
                if (ExceptionUtils.IsExceptionFatal(e)) { throw;}
                HandleAuthenticateException(context, requestId, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Stores the per-connection information (device, rate limiter, address, site, time zone)
        /// on the context, then lets the bandwidth manager apply its limits for this newly
        /// connected device.
        /// </summary>
        private void UpdateConnectionInfoAndSubscribeToBandwidthManagement(IServerConnector context, AgentInformation agentInfo, ContainerCharacteristics characteristics)
        {
            logger.TraceFormat("Context: {0} connected from: {1}", context.DeviceId, agentInfo.CurrentAddress);

            // The time zone is derived from the client's characteristics and becomes part of the
            // connection information.
            TimeZoneInfo timeZone = TimeZoneUtil.GetTimeZone(characteristics);
            context.Connection = new ConnectionInformation(context.DeviceId, context.Callback.RateLimiter, agentInfo.CurrentAddress, agentInfo.Site, timeZone);

            environment.BandwidthManager.ApplyLimitationsOnNewlyConnectedClient(context.DeviceId);
        }

        /// <summary>
        /// Carries the same instant twice, as the local time given and as its UTC conversion,
        /// together with the storage id, server id and machine name.
        /// </summary>
        private ServerInfo GetServerInfo(DateTime timestamp)
        {
            return new ServerInfo(storageId.ToString(), ServerCommonEnvironment.ServerId, System.Environment.MachineName, timestamp, timestamp.ToUniversalTime());
        }

        /// <summary>
        /// The finally block makes sure the client receives a reply even if logging or event
        /// reporting throws.
        /// </summary>
        private void HandleAuthenticateException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            try
            {
                logger.Warn(String.Format("Client authentication failed (unexpected exception), request-id={0}", requestId), e);
                EventLogger.ReportEvent(EventSeverity.Critical, ServerEventMajorCode.FAILED_TO_AUTH_DEVICE, ServerEventMinorCode.DEVICE, e);
            }
            finally
            {
                context.Callback.OnAuthenticateComplete(requestId, status, null);
            }
        }

        /// <summary>
        /// A Rejected result replies RejectedContainer and returns false; the caller must then
        /// stop, because the reply has been sent. For New and existing results, the context takes
        /// the authenticator's container id. When a CVD is assigned, the context also gets a
        /// CvdAccesses accessor on that CVD's volume, which the file and manifest requests later
        /// depend on.
        /// </summary>
        private bool ProcessAuthResult(long requestId, Result authenticatorResult, IServerConnector context)
        {
            AuthenticationResult result = authenticatorResult.AuthenticationResult;
            if(result == AuthenticationResult.Rejected)
            {
                HandleRejectedDevice(context, authenticatorResult.Device, requestId);
                return false;
            }

            // From here on the context is authenticated: DeviceId is non-null, which Disconnect
            // and the other requests check or dereference.
            Container container = authenticatorResult.Device;
            context.DeviceId = container.ContainerId;
            if (result == AuthenticationResult.New)
            {
                logger.DebugFormat("No existing container found, created new one. Id: {0}, Token: {1}", container.ContainerId, container.Token);
            }
            // Devices without a CVD get no accessor, so CvdAccesses stays null for them.
            if (container.Pvd != null)
            {
                context.CvdAccesses = CreateCvdAccessor(container.Pvd);
            }
            return true;
        }

        /// <summary>
        /// Only logs and replies; the rejected device's database record is not changed here.
        /// </summary>
        private void HandleRejectedDevice(IServerConnector context, Container rejectedDevice, long requestId)
        {
            logger.DebugFormat("Client authentication failed - device rejected (id={0}), request-id={1}", rejectedDevice.ContainerId, requestId);
            context.Callback.OnAuthenticateComplete(requestId, new ServerError(ServerError.Code.RejectedContainer), null);
        }

        /// <summary>
        /// Clears DeviceId and reports a critical event with the computer name, product UUID and
        /// BIOS serial taken from the characteristics.
        /// </summary>
        private void AuthenticateWithInvalidParameters(IServerConnector context, long requestId, ContainerCharacteristics characteristics)
        {
            try
            {
                context.DeviceId = null;
                logger.DebugFormat("Client authentication failed - invalid characteristics (uuid=null, bios=null, agn=null), request-id={0}", requestId);
                EventLogger.ReportEvent(EventSeverity.Critical, 
                    ServerEventMajorCode.FAILED_TO_AUTH_DEVICE, 
                    ServerEventMinorCode.INVALID_CHARACTERISTICS, 
                    (Exception)null, 
                    ContainerCharacteristics.ExtractCharacteristics(characteristics, "win32_ComputerSystem.Name"),
                    ContainerCharacteristics.ExtractCharacteristics(characteristics, "Win32_ComputerSystemProduct.UUID"),
                    ContainerCharacteristics.ExtractCharacteristics(characteristics, "Win32_BIOS.SerialNumber"));

            }
            finally
            {
                // In a finally block so the client gets InvalidParameter even if extracting the
                // characteristics or reporting the event throws.
                context.Callback.OnAuthenticateComplete(requestId, new ServerError(ServerError.Code.InvalidParameter), null);
            }
        }

        /// <summary>
        /// Registers the context in the tracker, marks the device Connected for this server in the
        /// database (a failed update is only logged), then evicts any older connection of the same
        /// device. It returns true as soon as the eviction has been requested, so
        /// completionCallback may still be pending, and the caller's reply may come later.
        /// </summary>
        private bool ConnectClient(IServerConnector context, AbortCompletedCallback completionCallback)
        {
            IServerConnector previousContext;
            // previousContext receives the connection this one replaces for the same device id, or
            // null.
            if (!connectedClientsTracker.SetIfDifferentFromPrevious(context, out previousContext))
            {
                logger.TraceFormat("Client has already been authenticated.");
                return false;
            }

            // A null result only produces a warning; the connection proceeds either way.
            if (serverStorageAdapter.UpdateContainerState(context.DeviceId, ContainerState.Connected, ServerCommonEnvironment.ServerId) != null)
            {
                logger.DebugFormat("Set device [{0}] status as connected.", context.DeviceId);
            }
            else
            {
                logger.WarnFormat("Failed setting device [{0}] status as connected.", context.DeviceId);
            }

            // The new client's callback is chained to the old client's disconnect completion, so
            // the old connection is gone before the new one is answered.
            if (previousContext != null)
            {
                try
                {
                    // ConcurrentAction marks the old connection as terminated because a newer
                    // connection took its place.
                    previousContext.DisconnectClient(TerminationSource.ConcurrentAction, () =>
                    {
                        logger.DebugFormat("Kicked client to allow connection of a new client with the same device id.");
                        completionCallback();
                    });
                }
                catch (Exception e)
                {
                    // When disconnecting the old client throws a non-fatal exception, the callback
                    // still runs so the new client gets its reply.
                    ExceptionUtils.ReThrowExceptionIfFatal(e);
                    logger.Error("DisconnectDevice failed", e);
                    completionCallback();
                }
            }
            else
            {
                // No previous connection, so the new client is answered synchronously.
                completionCallback();
            }

            logger.DebugFormat("New client connected: {0}", context);
            return true;
        }

        #endregion

        #region Initial Authentication
        
        /// <summary>
        /// Any mode other than Resumed counts as suspended. The out parameter lets callers tell a
        /// manual suspension apart when building CvdSuspendedError.
        /// </summary>
        private bool ContainerSuspended(ContainerId containerId, out ContainerMode mode)
        {
            mode = serverStorageAdapter.GetDevice(containerId).State;
            return mode != ContainerMode.Resumed;
        }
        #endregion

        #region GetCvd

        /// <summary>
        /// Hands the request to GetCvdRequestHandler, passing this server so the handler can use
        /// its helpers.
        /// </summary>
        public void GetCvd(IServerConnector context, long requestId, LocalState localClientState)
        {
            var control = new GetCvdRequestHandler(environment, this, context, requestId, localClientState);
            control.Start();
        }

        #endregion

        #region GetConfiguration

        /// <summary>
        /// Builds the configuration map in two layers: the centralized keys first, then
        /// device-specific branch reflector and policy entries that may overwrite them. A failure
        /// in the device layer is only logged inside AddDeviceSpecificSettings, so the client still
        /// receives the centralized entries.
        /// </summary>
        public void GetConfiguration(IServerConnector context, long requestId)
        {
            try
            {
                logger.DebugFormat("Requested configuration, context=[{0}], request-id={1}", context, requestId);

                IDictionary<string, string> result = new Dictionary<string, string>();
                // A null source is passed, so each key is taken through
                // ServerCoreUtils.AddConfigEntryIfAvailable's own lookup rather than from a given
                // dictionary.
                AddCentralizedConfigEntries(null, result);
                // Must run after the centralized entries, because policy entries overwrite keys
                // already in the map.
                AddDeviceSpecificSettings(context, result);
                var configuration = new ServerConfiguration(ConfigUtils.ToConfigEntryArray(result));
                context.Callback.OnConfigurationAvailable(requestId, ServerError.Success, configuration);
            }
            catch (RemoteStorageException e)
            {
                HandleGetConfigurationException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) { throw;}
                HandleGetConfigurationException(context, requestId, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Records, for the branch reflector on this connection, which clients it currently serves.
        /// The second RunBatchUpdate argument is the number of reported clients plus one. No reply
        /// is sent; a failure, including a null array, is only logged unless fatal.
        /// </summary>
        public void SetConnectedClients(IServerConnector context, long requestId, long[] brClients)
        {
            try
            {
                // brClients.Length is evaluated inside the try, so a null array ends up in the
                // catch below.
                Storage.RunBatchUpdate(session => Environment.ServerStorageOperations.UpdateContainerConnectedClients(session, context.DeviceId, brClients), brClients.Length + 1);

                logger.InfoFormat("Updating connected clients for BR (device: {0}), total clients: {1}", context.DeviceId, brClients.Length);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) {
                    throw;
                }
                logger.Warn(string.Format("Failed updating Container Id: {0} s' actually connected number of clients, request-id={1}", context.DeviceId, requestId), e);
            }
        }

        /// <summary>
        /// Logs the failure with device and request id, then answers with the given status and no
        /// configuration.
        /// </summary>
        private static void HandleGetConfigurationException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to get configuration for id {0}, request-id={1}",
                                       context.DeviceId, requestId), e);
            context.Callback.OnConfigurationAvailable(requestId, status, null);
        }
        #endregion

        #region RejectContainer

        /// <summary>
        /// <seealso cref="ILocalServer.RejectContainer"/>
        /// </summary>
        public void RejectContainer(ContainerId containerId)
        {
            // Rejecting here only disconnects the device, and only while it is still pending; a
            // container that is no longer pending is left alone. A missing container surfaces as
            // an exception in the catch below and is reported as a failed rejection.
            logger.DebugFormat("Rejecting a pending container, ContainerId: {0}", containerId);

            try
            {
                // Read in its own query session; the pending check below uses this snapshot.
                Container container = Storage.RunQuery(s => CommonStorageOperations.GetContainer(s, containerId));

                if(!PendingStateUtils.IsPending(container.PendingState))
                {
                    logger.DebugFormat("Failed rejecting container {0}, container not pending ", containerId);
                    return;
                }

                // The empty callback means nothing waits for the disconnect to finish.
                DisconnectClient(containerId, TerminationSource.Network, () => { });
            }
            catch(Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) {
                    throw;
                }
                logger.Warn("Reject container failed, Container Id: " + containerId, e);
                EventLogger.ReportAndLogEvent(containerId.Id, null, null, null,
                    EventSeverity.Critical,
                    ServerEventMajorCode.REJECT_DEVICE_FAILED,
                    ServerEventMinorCode.DEVICE,
                    e,
                    "Device", containerId.ToString());
            }
        }
        #endregion

        #region RemoveDevice
        /// <summary>
        /// <seealso cref="ILocalServer.RemoveDevice"/>
        /// </summary>
        public void RemoveDevice(ContainerId containerId)
        {
            // The device is disconnected before its database record is removed. Any non-fatal
            // failure in either step is logged and reported as a critical REMOVE_DEVICE_FAILED
            // event.
            logger.InfoFormat("Removing a container, ContainerId: {0}", containerId);

            try
            {
                Container container = Storage.RunQuery(s => CommonStorageOperations.GetContainer(s, containerId));

                // An unknown container is a silent no-op, with no event.
                if (container == null)
                {
                    return;
                }

                // Disconnecting first drops the live connection before the record it refers to
                // disappears.
                DisconnectClient(containerId, TerminationSource.Network, () => { });
                
                Storage.RunUpdate(s => CommonStorageOperations.RemoveDevice(s, containerId));
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) {
                    throw;
                }
                logger.Warn("Remove container failed, Container Id: " + containerId, e);

                EventLogger.ReportAndLogEvent(containerId.Id, null, null, null,
                    EventSeverity.Critical,
                    ServerEventMajorCode.REMOVE_DEVICE_FAILED,
                    ServerEventMinorCode.DEVICE,
                    e,
                    "Device", containerId.ToString());
            }
        }
        #endregion

        #region WakeupClient

        /// <summary>
        /// <seealso cref="ILocalServer.WakeupClient"/>
        /// </summary>
        public void WakeupClient(ContainerId deviceId)
        {
            // Only a device currently connected to this server can be woken; otherwise nothing
            // happens. A failing callback is logged, not rethrown.
            logger.InfoFormat("WakeupClient request, containerId=[{0}]", deviceId);

            IServerConnector context = connectedClientsTracker.GetConnectedClient(deviceId);
            if (context != null)
            {
                try
                {
                    context.Callback.Wakeup();
                }
                catch (Exception e)
                {
                    logger.Warn(String.Format("Failed to wakeup client (id {0})", context.DeviceId), e);
                }
            }
        }

        /// <summary>
        /// <seealso cref="ILocalServer.BroadcastWakeOnLan"/>
        /// </summary>
        public void BroadcastWakeOnLan(string macs)
        {
            // The MAC list string is passed unchanged to the WoL coordinator, which asks connected
            // branch reflectors to broadcast; any failure is only logged.
            logger.InfoFormat("BroadcastWakeOnLan request, macs=[{0}]", macs);

            try
            {
                environment.WolCoordinator.AskBranchReflectorsToBroadcastWakeOnLan(environment.ConnectedClientsTracker, macs);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to broadcast wake on lan packets", e);
            }
        }

        #endregion

        #region CollectDesktopSysReport
        
        /// <summary>
        /// <seealso cref="ILocalServer.CollectDesktopSysReport"/>
        /// </summary>
        public void CollectDesktopSysReport(ContainerId deviceId)
        {
            // Acts only for a connected device whose container holds a sysreport token; the token
            // is what the client receives. Non-fatal failures are logged and reported as a
            // critical event.
            logger.InfoFormat("CollectDesktopSysReport request, containerId=[{0}]", deviceId);

            var context = connectedClientsTracker.GetConnectedClient(deviceId);
            if (context != null)
            {
                try
                {
                    var container = Storage.RunQuery(session => CommonStorageOperations.GetContainer(session, deviceId));
                    // Without a pending token there is nothing to collect, and no reply is sent.
                    if (container.SysreportToken != null)
                        context.Callback.CollectSysReport((long)container.SysreportToken);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e)) {
                        throw;
                    }
                    logger.Warn(
                        String.Format("Failed to dispatch CollectDesktopSysReport to client (id {0})",
                                      context.DeviceId), e);
                    EventLogger.ReportAndLogEvent(deviceId.Id, null, null, null,
                        EventSeverity.Critical,
                        ServerEventMajorCode.FAILED_COLLECTING_SYS_REPORT,
                        ServerEventMinorCode.DEVICE,
                        e,
                        "Device", deviceId.ToString());
                }
            }
        }
        #endregion

        #region CollectServerSysReport
        /// <summary>
        /// <seealso cref="ILocalServer.CollectServerSysReport"/>
        /// </summary>
        public void CollectServerSysReport(ServerSysreportExcavatorParameters parameters)
        {
            // Collects a server-side system report synchronously on the calling thread, using the
            // default volume and a process runner from the environment.
            var excavator = new ServerSysreportExcavator(ServerCommonEnvironment.VolumeMounter, ServerCommonEnvironment.DefaultVolume, environment.GetProccesRunner(), parameters);
            excavator.Collect(false);
        }
        #endregion
        #region GetPolicy

        /// <summary>
        /// Applies the policy's configuration entries to the connection before sending the policy
        /// content. The object name is the policy's Path followed by its identifier, and the
        /// content is the policy's MergedImage bytes, which answer FileNotFound when null.
        /// </summary>
        public void GetPolicy(IServerConnector context, long requestId, PolicyIdentifier policyIdentifier)
        {
            Policy policy = serverStorageAdapter.GetPolicy(policyIdentifier);
            logger.DebugFormat("Requested policy, context=[{0}], policy={1}, request-id={2}", context, policy, requestId);
            // Runs before the transfer, so the context configuration reflects the policy by the
            // time the client receives it.
            UpdateDevicePolicyConfig(context, policy);
            string path = policy.Path + policy.GetPolicyIdentifier();
            StartMetaFileTransfer(context, requestId, path, policy.MergedImage, "GetPolicy");
        }

        /// <summary>
        /// Parses the desktop policy and, when it carries configuration entries, reloads the
        /// connection's config from them. A policy without a configuration section leaves the
        /// context config unchanged.
        /// </summary>
        private void UpdateDevicePolicyConfig(IServerConnector context, Policy policy)
        {
            var desktopPolicy = ServerCommonEnvironment.ServerCvdUtils.ParseDesktopPolicy(policy);

            // Both the Configuration section and its Config array must be present before entries
            // are applied.
            if (desktopPolicy.Configuration != null && desktopPolicy.Configuration.Config != null)
            {
                logger.DebugFormat("Updating policy-based configuration - {0} config entries", desktopPolicy.Configuration.Config.Length);
                IDictionary<string, string> configEntryMap = ConfigUtils.ToConfigEntryMap(desktopPolicy.Configuration.Config);
                RefreshContextConfig(configEntryMap, context);
            }
        }
        #endregion

        #region GetMinimalSet

        /// <summary>
        /// Sends the image of image store 1 as "minimalSet.xml". When that store or its image is
        /// missing, null content reaches StartMetaFileTransfer and the client gets FileNotFound.
        /// </summary>
        public void GetMinimalSet(IServerConnector context, long requestId)
        {
            ImageStore imageStore =
                Storage.RunQuery(session => CommonStorageOperations.GetImageStoreEntity(session, (short)1));
            logger.DebugFormat("Requested minimalSet, context=[{0}], request-id={1}", context, requestId);
            StartMetaFileTransfer(context, requestId, "minimalSet.xml", imageStore == null ? null : imageStore.Image, "GetMinimalSet");
        }
        #endregion

        #region GetDomainJoinBlob

        /// <summary>
        /// Requires a context with CvdAccesses, since the domain info and PVD id come from it. The
        /// request is reported as an event first. Without stored domain info, or when offline join
        /// mode is off, the client is reported as rejected and gets a DomainJoinError with code 0
        /// and the rejected flag set. A provisioning failure returns the mapped Win32 error with
        /// the flag cleared. On success the blob text is sent as UTF-8 bytes named
        /// "DomainJoin.blob".
        /// </summary>
        public void GetDomainJoinBlob(IServerConnector context, long requestId)
        {
            string domainInfoString = context.CvdAccesses.Info.DomainInfo;
            ReportGetDomainJoinBlobEvent(context, requestId);

            DomainInfo domainInfo;
            // False covers both missing domain info and domain info that is not in offline domain
            // join mode.
            if(!GetDeserializedDomainInfo(domainInfoString, out domainInfo))
            {
                ReportClientRejectedInDomainJoinEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id);
                context.Callback.XmitComplete(requestId, new DomainJoinError(0, true));
                return;
            }

            // A fresh offline-domain-join provider is created for each request.
            IOfflineDomainJoin odjProvider = environment.CreateOfflineDomainJoiner();

            int lastError;
            string domainJoinbBlob;

            // On failure lastError carries the Win32 code mapped from the provisioning exception.
            if(!GenerateDomainJoinBlob(context, odjProvider, domainInfo, out domainJoinbBlob, out lastError))
            {
                context.Callback.XmitComplete(requestId, new DomainJoinError(lastError, false));
                return;
            }

            StartMetaFileTransfer(context, requestId, "DomainJoin.blob", Encoding.UTF8.GetBytes(domainJoinbBlob), "GetDomainJoinBlob");
        }
        /// <summary>
        /// Builds the profile manifest of another container, identified by realContainerId. The
        /// manifest is staged on the requesting connection's CVD volume and streamed to this
        /// client. An unknown container answers InvalidParameter.
        /// </summary>
        public void CacheProfileManifest(IServerConnector context, long requestId, long realContainerId, string mountPoint)
        {
            Container realContainer = Storage.RunQuery(session => CommonStorageOperations.GetContainer(session,
                                                                                          new ContainerId(realContainerId)));

            if (realContainer == null)
            {
                context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.InvalidParameter));
                return;
            }

            GetProfileManifestForContainer(context, requestId, mountPoint, realContainer.ContainerId);
        }
        #endregion

        /// <summary>
        /// Diagnostic: logs the upload queue contents of every connected client to the
        /// execution-queue logger, using the tracker's read-only access.
        /// </summary>
        public void DumpQueuesContents()
        {
            connectedClientsTracker.DoReadOnlyOperationOnConnectedClients(DumpQueueContent);
        }
        
        /// <summary>
        /// Each dump is queued as a separate work item, so this method returns before any contents
        /// are written. The constant 0 is what the tracker callback signature requires.
        /// </summary>
        private int DumpQueueContent(ICollection<KeyValuePair<ContainerId, IServerConnector>> connectedClients)
        {
            ILogger eqLogger = LogFactory.GetExcutionQueueDebugLogger();
            eqLogger.Info("Dumping ExcutionQueues contents.");
            foreach (KeyValuePair<ContainerId, IServerConnector> client in connectedClients)
            {
                // A per-iteration copy gives each queued lambda its own client pair.
                KeyValuePair<ContainerId, IServerConnector> context = client;
                // Clients without an active upload request id are skipped inside the work item.
                ThreadUtils.QueueWorkItem(() =>
                {
                    long? requestId = context.Value.UploadRequestId;
                    if (requestId == null)
                    {
                        return;
                    }

                    // The request state under the upload request id is cast to UploadRequest,
                    // whose data handler does the dumping.
                    var request = (UploadRequest)context.Value.GetRequestState(requestId.Value);
                    request.DataHandler.DumpQueueContent(eqLogger, context.Key.Id);
                });
            }

            return 0;
        }

        /// <summary>
        /// Logs and reports a critical JOIN_DOMAIN_FAILED event for a client that asked for a blob
        /// without offline join being enabled for it.
        /// </summary>
        private void ReportClientRejectedInDomainJoinEvent(long containerId, long pvdId)
        {
            logger.WarnFormat("Domain join blob requested by a client that was not approved to request offline join. containerId:{0} and pvdId:{1}", 
                containerId,
                pvdId);

            EventLogger.ReportAndLogEvent(containerId, pvdId, null, null,
                EventSeverity.Critical,
                ServerEventMajorCode.JOIN_DOMAIN_FAILED,
                ServerEventMinorCode.DJOIN_CLIENT_REJECTED);
        }

        /// <summary>
        /// Reports each blob request as an info event tied to both the container and its PVD.
        /// </summary>
        private void ReportGetDomainJoinBlobEvent(IServerConnector context, long requestId)
        {
            logger.InfoFormat("Domain join blog requested. context=[{0}], request-id={1}", context, requestId);

            EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id, null, null,
                EventSeverity.Info,
                ServerEventMajorCode.JOIN_DOMAIN_INFO,
                ServerEventMinorCode.DJOIN_BLOB_REQUESTED);
        }

        /// <summary>
        /// Empty or null input returns false with domainInfo null. Otherwise the XML is
        /// deserialized and the result is the object's IsInOfflineDomainJoinMode flag, so
        /// domainInfo can be set while the method still returns false.
        /// </summary>
        private static bool GetDeserializedDomainInfo(string domainInfoString, out DomainInfo domainInfo)
        {
            domainInfo = null;
            if(string.IsNullOrEmpty(domainInfoString))
            {
                return false;
            }

            // The stored string is the XML form of DomainInfo.
            domainInfo = XmlUtils.XmlDeserializeObjectFromString<DomainInfo>(domainInfoString);
            return domainInfo.IsInOfflineDomainJoinMode;
        }

        /// <summary>
        /// The out values are initialised first, so callers see code 0 and an empty blob unless
        /// provisioning sets them. Credentials are descrambled just before use. Fatal exceptions
        /// propagate; any other failure is reported and returns false.
        /// </summary>
        private bool GenerateDomainJoinBlob(IServerConnector context, IOfflineDomainJoin offlineDomainJoin,
            DomainInfo domainInfo, out string domainJoinbBlob, out int lastError)
        {
            lastError = 0;
            domainJoinbBlob = String.Empty;
            DomainJoinData data;
            
            // User name and password are stored scrambled in DomainInfo and are descrambled only
            // for this call.
            IScrambler scrambler = environment.ServerCommonEnvironment.Scrambler;
            try
            {
                // Provisions the computer account and produces the join blob; domain, machine name
                // and OU are passed unchanged.
                data = offlineDomainJoin.ProvisionAndImpersonate(
                    scrambler.Descramble(domainInfo.User),
                    scrambler.Descramble(domainInfo.Password),
                    domainInfo.DomainName,
                    domainInfo.MachineName,
                    domainInfo.OU);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                // Sets lastError through ref and reports a critical event with a minor code
                // derived from the exception.
                ReportDomainJoinError(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id, ref lastError, e);

                return false;
            }

            // Reached only after successful provisioning, so data is set here.
            domainJoinbBlob = data.Blob;

            // Adds a warning event when the join went through without the requested OU.
            ReportEventIfRetried(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id, data.JoinedWithoutOu);
            return true;
        }

        /// <summary>
        /// Maps the exception to a Win32 error code for the client, and to an event minor code for
        /// the report.
        /// </summary>
        private void ReportDomainJoinError(long containerId, long pvdId, ref int lastError, Exception e)
        {
            // Written through ref, so the caller's lastError carries the code back to the client
            // reply.
            lastError = OfflineDomainJoin.GetExceptionToWin32ErrorCode(e);

            logger.Warn("Offline Domain Join Failed for pvd=" + pvdId, e);

            EventLogger.ReportAndLogEvent(containerId, pvdId, null, null,
                EventSeverity.Critical,
                ServerEventMajorCode.JOIN_DOMAIN_FAILED,
                OfflineDomainJoin.GetExceptionToMinorCode(e),
                e,
                e.Message);
        }

        /// <summary>
        /// Does nothing unless the join went through without the OU; only that case is logged and
        /// reported as a warning.
        /// </summary>
        private void ReportEventIfRetried(long containerId, long pvdId, bool joinedWithoutOu)
        {
            if(!joinedWithoutOu)
            {
                return;
            }

            logger.InfoFormat("Joined containerId:{0} and pvdId:{1} to the domain without moving the computer account to a new OU.", containerId, pvdId);

            EventLogger.ReportAndLogEvent(containerId, pvdId, null, null,
                EventSeverity.Warning,
                ServerEventMajorCode.JOIN_DOMAIN_INFO,
                ServerEventMinorCode.DJOIN_RETRY_WITHOUT_OU);
        }
        #region GetBiObject

        /// <summary>
        /// Checks the BI against the database unless the connection is in BI-less mode, then checks
        /// the object name, then mounts the BI's file system and sends the object. Each failed
        /// check sends one XmitComplete error and stops.
        /// </summary>
        public void GetBiObject(IServerConnector context, long requestId, string objectName, ImageIdentifier biIdentifier)
        {
            logger.DebugFormat("Requested base image object, context=[{0}], request-id={1}, name={2}, bi={3}", context,
                requestId, objectName, biIdentifier);
            // In BI-less mode the existence check is skipped, so objects of a BI that may no
            // longer be registered can still be served.
            if(!InBiLessPath(context, biIdentifier) && !serverStorageAdapter.BaseImageExists(biIdentifier))
            {
                logger.InfoFormat("GetBiObject was called with a wrong BI information, bi={0}", biIdentifier);
                context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.BaseImageNoLongerExists));
                return;
            }

            // Rejects names that could reach outside the BI folder before any file system is
            // mounted.
            if (!IsObjectNameInsideFolder(objectName))
            {
                logger.InfoFormat("GetBiObject was called with an invalid object name, name={0}", objectName);
                context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.InvalidParameter));
                return;
            }

            // Uses the BI copy on the CVD's own volume when present, otherwise the repository
            // volume (see MountBiFileSystem).
            IFileOpener fs = MountBiFileSystem(context.CvdAccesses.Info.Volume, biIdentifier);
            StartMetaFileTransfer(context, requestId, objectName, fs, StaticUtils.ConstructCvdObjectPath(objectName),
                                  "GetBiObject-" + objectName);
        }

        /// <summary>
        /// True when the CVD's action flags have the forget-BI flag set. The BI identifier is only
        /// logged; it does not affect the result.
        /// </summary>
        private static bool InBiLessPath(IServerConnector context, ImageIdentifier biIdentifier)
        {
            if (ActionFlagsUtility.IsForgetBiSet(context.CvdAccesses.Info.ActionFlags))
            {
                logger.DebugFormat("GetBi* was called with possibly obsolete BI, bi={0}", biIdentifier);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a client-supplied relative name stays inside the target folder.
        /// </summary>
        private static bool IsObjectNameInsideFolder(string objectName)
        {
            // An empty or null name passes this check.
            if (string.IsNullOrEmpty(objectName))
            {
                return true;
            }

            // Names with invalid path characters or a root, such as "C:\x" or "\x", are refused.
            if (objectName.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(objectName))
            {
                return false;
            }

            // Splits on both separators and refuses any segment that is exactly "..". "a/b.txt"
            // and "a..b" pass, while "a\..\b" fails.
            return objectName.Split('\\', '/').All(part => part != "..");
        }
        #endregion

        #region GetCvdObject

        /// <summary>
        /// Serves a metadata object from the CVD's layered machine file system after the name
        /// check, keyed by the CVD object path built from the name.
        /// </summary>
        public void GetCvdObject(IServerConnector context, long requestId, string objectName)
        {
            logger.InfoFormat("Requested CVD object {0}, context=[{1}], cvd={2}, request-id={3}", objectName, context,
                context.CvdAccesses.Info, requestId);
            // Same traversal guard as GetBiObject; an invalid name answers InvalidParameter.
            if (!IsObjectNameInsideFolder(objectName))
            {
                logger.InfoFormat("GetCvdObject was called with an invalid object name, name={0}", objectName);
                context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.InvalidParameter));
                return;
            }
            // The layered opener presents the CVD's layers as one view, so the object is found in
            // whichever layer holds it.
            StartMetaFileTransfer(context, requestId, objectName, context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener(),
                                  StaticUtils.ConstructCvdObjectPath(objectName), "GetServerObject-" + objectName);
        }
        #endregion

        #region SetCvdObject

        /// <summary>
        /// Receives a metadata object from the client into the CVD temp area. Any running upload
        /// request on the connection is terminated first, then an upload request with an empty
        /// image info and no commit is registered, and the client is told it may start sending.
        /// </summary>
        public void SetCvdObject(IServerConnector context, long requestId, string objectName)
        {
            logger.InfoFormat("Set CVD object {0}, context=[{1}], cvd={2}, request-id={3}", objectName, context,
                context == null || context.CvdAccesses == null ? null : context.CvdAccesses.Info, requestId);
            // Checked before any upload state is touched, so a bad name leaves running uploads
            // alone.
            if (!IsObjectNameInsideFolder(objectName))
            {
                logger.InfoFormat("SetCvdObject was called with an invalid object name, name={0}", objectName);
                context.Callback.OnSetCvdObjectStarted(requestId, new ServerError(ServerError.Code.InvalidParameter));
                return;
            }
            // The setup runs as the termination callback, so it starts only after earlier upload
            // requests have been cleaned up.
            context.TerminateUploadRequests(() =>
                                                {
                                                    // SetUploadState also counts this as an active
                                                    // upload in the statistics.
                                                    UploadRequest uploadRequest =
                                                        SetUploadState(context, requestId,
                                                                       new EndPointImageInfo(),
                                                                       false);

                                                    // Assigned before the start reply, so the streaming
                                                    // calls that follow find the handler.
                                                    uploadRequest.DataHandler = PrepareSetCvdObjectHandler(context, requestId, objectName);
                                                    context.Callback.OnSetCvdObjectStarted(requestId, ServerError.Success);
                                                });
        }
        #endregion
        #region GetBiInfo

        /// <summary>
        /// Looks up every identifier in one query session and answers once: Success with all infos
        /// in the order given, or BadImageVersion at the first identifier that is not found. An
        /// empty array answers Success with an empty array.
        /// </summary>
        public void GetBiInfo(IServerConnector context, long requestId, ImageIdentifier[] identifiers)
        {
            var result = new List<BiInfo>();
            // The lambda's bool tells the outer method whether the error reply was already sent
            // inside the session.
            bool success = Storage.RunQuery(s =>
            {
                for(int i = 0; i < identifiers.Length; ++i)
                {
                    logger.DebugFormat("Requested base image information, context=[{0}], request-id={1}, bi={2}", 
                        context, requestId, identifiers[i]);

                    // The BI-less flag is passed per identifier, so the lookup can follow the
                    // forget-BI mode.
                    BaseImage baseImage = CommonStorageOperations.GetBaseImageByBiIdentifier(s, identifiers[i], InBiLessPath(context, identifiers[i]));                    
                    if (baseImage == null)
                    {
                        // Replies and stops at the first missing BI; identifiers after it are not
                        // looked up.
                        context.Callback.OnBiInfoAvailable(requestId, ServerError.BadImageVersion, null);
                        return false;
                    }

                    result.Add(baseImage.ToBiInfo());
                }
                return true;
            });

            // Returns without a second reply, because the failure reply was sent inside the query.
            if(!success) return;

            context.Callback.OnBiInfoAvailable(requestId, ServerError.Success, result.ToArray());
        }
        #endregion

        #region GetBiManifest

        /// <summary>
        /// Streams the manifest of a BI, from the CVD volume or the repository, after the same
        /// existence check as GetBiObject. Remote storage failures and all other exceptions are
        /// answered with distinct statuses.
        /// </summary>
        public void GetBiManifest(IServerConnector context, long requestId, ImageIdentifier biIdentifier)
        {
            try
            {
                logger.InfoFormat("Requested base image manifest, context=[{0}], request-id={1}, bi={2}", context, requestId, biIdentifier);
                // BI-less mode skips the database existence check.
                if (!InBiLessPath(context, biIdentifier) && !serverStorageAdapter.BaseImageExists(biIdentifier))
                {
                    logger.InfoFormat("GetBiManifest was called with a wrong BI information, bi={0}", biIdentifier);
                    context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.BaseImageNoLongerExists));
                    return;
                }

                // Mounts the BI's file system; the manifest is read from it under its fixed name.
                IFileOpener fileSystem = MountBiFileSystem(context.CvdAccesses.Info.Volume, biIdentifier);
                StartManifestDownload(context, requestId, fileSystem, ManifestFileName);
            }
            catch (RemoteStorageException e)
            {
                HandleGetBaseImageManifestException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                // Unlike most handlers here, fatal exceptions are also caught and answered with
                // InternalError.
                HandleGetBaseImageManifestException(context, requestId, e, ServerError.InternalError);
            }
        }
        #endregion
        
        #region GetMachineManifest

        /// <summary>
        /// Serves the machine manifest for the version the client names. The current version is
        /// read from the live layered view; any older version must be among the CVD's archived
        /// versions and is read from that archive. For example, with the server at version 5, a
        /// request for version 3 is served from the version 3 archive if it is listed, and
        /// otherwise answers BadImageVersion.
        /// </summary>
        public void GetMachineManifest(IServerConnector context, long requestId, ImageVersion imageVer)
        {
            try
            {
                // Refresh the context data in case the filesystem was changed after the DB context was initialized.
                context.CvdAccesses = CvdUtils.CreateCvdAccessor(context.CvdAccesses.Info);

                // Taken before SyncVersions runs, and replaced below when an archived version is
                // requested.
                IFileOpener fileSystem = context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener();
                logger.InfoFormat("Requested machine manifest, context=[{0}], cvd={1}, ver={2}, request-id={3}", context, context.CvdAccesses.Info.PvdId, imageVer, requestId);

                // Make sure our context is synced with the client image version
                CvdUtils.SyncVersions(context, imageVer);

                // Read after SyncVersions, so the comparison uses the version as synced with the
                // client.
                ImageVersion serverVersion = context.CvdAccesses.Info.MachineVersion;
                if (!imageVer.Equals(serverVersion))
                {
                    // DoesArchiveExist lists the archived versions and compares each with the
                    // requested one.
                    if (!DoesArchiveExist(context, imageVer))
                    {
                        logger.DebugFormat("GetMachineManifest was called with a wrong Machine Manifest, ContainerId={0}, ImageVersion='{1}', request-id={2}", context.DeviceId, imageVer, requestId);
                        context.Callback.XmitComplete(requestId, ServerError.BadImageVersion);
                        return;
                    }

                    // Switches the source from the live layered view to the matching archive.
                    ArchiveInfo archiveId = DownloadManager.GetArchiveId(context, imageVer);
                    fileSystem = context.CvdAccesses.MachineFileSystem.GetArchiveOpener(archiveId);
                }

                // The manifest name is the same whether the live view or an archive is used.
                StartManifestDownload(context, requestId, fileSystem, ManifestFileName);
            }
            catch (RemoteStorageException e)
            {
                HandleGetMachineManifestException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                HandleGetMachineManifestException(context, requestId, e, ServerError.InternalError);
            }
        }
        
        /// <summary>
        /// Same version resolution as GetMachineManifest, but it only reads the manifest's
        /// UniqueIdentifier and returns it in one callback, with no data transfer. Every failure
        /// answers with EmptySignature.
        /// </summary>
        public void GetMachineManifestUniqueId(IServerConnector context, long requestId, ImageVersion imageVer)
        {
            try
            {
                // Refresh the context data in case the filesystem was changed after the DB context was initialized.
                context.CvdAccesses = CvdUtils.CreateCvdAccessor(context.CvdAccesses.Info);

                IFileOpener fileSystem = context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener();
                logger.InfoFormat("Requested machine manifest, context=[{0}], cvd={1}, ver={2}, request-id={3}",
                    context, context.CvdAccesses.Info.PvdId, imageVer, requestId);

                // Make sure our context is synced with the client image version
                CvdUtils.SyncVersions(context, imageVer);

                ImageVersion serverVersion = context.CvdAccesses.Info.MachineVersion;
                if (!imageVer.Equals(serverVersion))
                {
                    if (!DoesArchiveExist(context, imageVer))
                    {
                        logger.DebugFormat("GetMachineManifest was called with a wrong Machine Manifest, ContainerId={0}, ImageVersion='{1}', request-id={2}", context.DeviceId, imageVer, requestId);
                        // The empty signature goes with each error status, so the client never
                        // receives a partial id.
                        context.Callback.OnManifestUidAvailable(requestId, ServerError.BadImageVersion, Signature.EmptySignature);
                        return;
                    }
                    var archiveId = DownloadManager.GetArchiveId(context, imageVer);
                    fileSystem = context.CvdAccesses.MachineFileSystem.GetArchiveOpener(archiveId);
                }

                // Parses the binary streaming manifest just to read its unique identifier.
                var uniqueId = BinaryStreamingManifest.GetBinaryStreamingManifest(fileSystem, ManifestFileName).UniqueIdentifier;
                context.Callback.OnManifestUidAvailable(requestId, ServerError.Success, uniqueId);
            }
            catch (RemoteStorageException e)
            {
                logger.Error(String.Format("Failed to get machine manifest UID for device {0}, request-id={1}", context.DeviceId, requestId), e);
                context.Callback.OnManifestUidAvailable(requestId, ServerError.RemoteStorageNotAvailable, Signature.EmptySignature);
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Failed to get machine manifest UID for device {0}, request-id={1}", context.DeviceId, requestId), e);
                context.Callback.OnManifestUidAvailable(requestId, ServerError.InternalError, Signature.EmptySignature);
            }
        }
        #endregion

        #region GetProfileManifest

        /// <summary>
        /// The profile manifest for the calling device itself.
        /// </summary>
        public void GetProfileManifest(IServerConnector context, long requestId, string mountPoint)
        {
            GetProfileManifestForContainer(context, requestId, mountPoint, context.DeviceId);
        }
        /// <summary>
        /// Builds the profile manifest for containerId, writes it to a temp path on the requesting
        /// connection's CVD volume, and streams it from there. The path comes from the connection
        /// and the manifest's unique identifier.
        /// </summary>
        private void GetProfileManifestForContainer(IServerConnector context, long requestId, string mountPoint, ContainerId containerId)
        {
            try
            {
                logger.InfoFormat("Requested profile manifest, context=[{0}], request-id={1}, mount-point='{2}', for container: {3}", context, requestId, mountPoint, containerId);

                // Built before anything is written; an exception here becomes a failure reply and
                // nothing is staged.
                var newManifest = GetProfileManifest(mountPoint, containerId);
                // The staging area is the requesting connection's volume, even when containerId
                // names another container.
                IFileSystem tempFileSystem = environment.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume);
                // The false argument is passed to ServerCoreUtils' temp-path helper together with
                // the manifest's unique id.
                string path = ServerCoreUtils.GetDownloadTempManifestPath(context, newManifest.UniqueIdentifier, false);

                ManifestUtils.WriteManifest(newManifest, tempFileSystem, path);
                StartManifestDownload(context, requestId, tempFileSystem, path);
            }
            catch (RemoteStorageException e)
            {
                HandleGetProfileManifestException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                HandleGetProfileManifestException(context, requestId, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Combines the device's driver profile ids with its USMT store path. When there are no
        /// drivers and no USMT path, a signed empty manifest is returned without mounting anything.
        /// Otherwise the pieces are merged from the service files area under the given mount point.
        /// </summary>
        private IManifest GetProfileManifest(string mountPoint, ContainerId containerId)
        {
            // Empty string when no USMT entry matches the container.
            string usmtLogicalId = GetUsmtLogicalId(containerId);
            logger.DebugFormat("USMT logical ID: '{0}'", usmtLogicalId);

            IList<Signature> driverProfileLogicalIds = Storage.RunQuery(s => ServerCommonEnvironment.GetProfileStore().GetDriverLogicalIdsByDevice(s, containerId));
            logger.DebugFormat("Driver profile manifest found {0} drivers to download", driverProfileLogicalIds.Count);

            // The empty manifest is still signed, so it has a unique identifier like any other.
            if(driverProfileLogicalIds.Count == 0 && String.IsNullOrEmpty(usmtLogicalId))
            {
                var emptyManifest = new Manifest();
                emptyManifest.SignManifest();
                return emptyManifest;
            }

            // Driver and USMT content is read through a view rooted at "ServiceFiles\" on the
            // service files volume.
            IFileSystem dedupFileSystem = environment.VolumeMounter.MountDedupFileSystem(ServerCommonEnvironment.ServiceFilesVolume);
            IFileOpener fileSystem = new MountedFileSystem(dedupFileSystem, "ServiceFiles\\");

            var profileManifestMerger = new ProfileManifestMerger();
            // DriverManifestMerger handles the driver ids and ProfileManifestMerger adds the USMT
            // content under mountPoint.
            return profileManifestMerger.Merge(new DriverManifestMerger(), fileSystem, driverProfileLogicalIds, usmtLogicalId, mountPoint);
        }

        /// <summary>
        /// Picks the USMT entry that matches the container, its CVD and that CVD's pending base
        /// image, all in one query session.
        /// </summary>
        private string GetUsmtLogicalId(ContainerId containerId)
        {
            return Storage.RunQuery(s =>
            {
                Container container = CommonStorageOperations.GetContainer(s, containerId);
                Pvd cvd = container.Pvd;
                // Containers without a CVD are matched with neither a CVD nor a pending base
                // image.
                BaseImage pendingBaseImage = cvd != null ? cvd.PendingBaseImage : null;
                UsmtStoreObject usmt = ServerCommonEnvironment.GetUsmtStore().GetMatchingUsmt(container, cvd, pendingBaseImage);

                // Callers treat an empty string as "no USMT entry".
                return usmt == null ? String.Empty : usmt.Path;
            });
        }

        #endregion
        #region Helpers
        
        /// <summary>
        /// The three manifest error helpers differ only in their log text; each answers with
        /// XmitComplete and the given status.
        /// </summary>
        private static void HandleGetMachineManifestException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to get machine manifest for id {0}, request-id={1}",
                                       context.DeviceId, requestId), e);
            context.Callback.XmitComplete(requestId, status);
        }
        
        private static void HandleGetBaseImageManifestException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to get base image manifest for id {0}, request-id={1}",
                                       context.DeviceId, requestId), e);
            context.Callback.XmitComplete(requestId, status);
        }

        private static void HandleGetProfileManifestException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to get profile manifest for id {0}, request-id={1}",
                                       context.DeviceId, requestId), e);
            context.Callback.XmitComplete(requestId, status);
        }

        /// <summary>
        /// Linear scan of the archived versions; true on the first version equal to the requested
        /// one.
        /// </summary>
        private static bool DoesArchiveExist(IServerConnector context, ImageVersion version)
        {
            IList<ArchiveInfo> archivedVersions = context.CvdAccesses.MachineFileSystem.GetArchivedVersions();
            foreach (ArchiveInfo activationInfo in archivedVersions)
            {
                if (version.Equals(activationInfo.Version))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region PrepareUpload

        #region PrepareUpload Call
        /// <summary>
        /// InitUploadState terminates any running upload request on the connection before
        /// DoPrepareUpload runs. Only exceptions thrown synchronously while starting are handled
        /// here; DoPrepareUpload catches its own.
        /// </summary>
        public void PrepareUpload(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo, Signature manifestId, long numOfFiles, bool isCommittingUpload)
        {
            try
            {
                // The preparation runs as the callback, possibly after an earlier upload has been
                // torn down.
                InitUploadState(context, requestId, () => DoPrepareUpload(context, requestId, endPointImgInfo, isCommittingUpload, manifestId, numOfFiles));
            }
            catch (RemoteStorageException e)
            {
                HandlePrepareUploadException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (NotEnoughDiskSpaceException e)
            {
                // The client is told which drive lacks space.
                HandlePrepareUploadException(context, requestId, e, new NotEnoughDiskSpaceError(e.DriveLetter));
            }
            catch (Exception e)
            {
                HandlePrepareUploadException(context, requestId, e, ServerError.InternalError);
            }
        }

        #endregion

        #region SimpleUpload
        /// <summary>
        /// Stops running upload requests on the connection, then registers a simple upload request.
        /// </summary>
        public void PrepareSimpleUpload(IServerConnector context, long requestId)
        {
            context.TerminateUploadRequests(() => DoPrepareSimpleUpload(context, requestId));
        }

        /// <summary>
        /// Registers the request under its id, so SimpleUpload can find it, and replies Success
        /// with the resume flag false.
        /// </summary>
        private void DoPrepareSimpleUpload(IServerConnector context, long requestId)
        {
            var request = new SimpleUploadRequest(requestId, environment);

            logger.InfoFormat("SimpleUpload preparation phase started, device-id ='{0}', request-id={1}", context.DeviceId, requestId);
            // The request must be stored before the reply, because the client's next call looks it
            // up.
            context.SetRequestState(requestId, request);
            context.Callback.OnPrepareResponse(requestId, ServerError.Success, false);
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Reports a preparation failure without clearing any request state, because this path runs
        /// before DoPrepareUpload stores one.
        /// </summary>
        private static void HandlePrepareUploadException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to prepare upload for id {0}, request-id={1}", context.DeviceId, requestId), e);
            context.Callback.OnPrepareResponse(requestId, status, false);
        }

        /// <summary>
        /// Decides whether an interrupted upload can resume from the manifest left in the CVD temp
        /// area. For example, if only the new manifest exists it is renamed to the old name first.
        /// If the old manifest then parses and its unique id equals manifestId, the resume is
        /// queued and true is returned. A corrupt manifest deletes both files and returns false, so
        /// a fresh upload is prepared.
        /// </summary>
        private bool CompleteIfManifestExists(IServerConnector context, Signature manifestId, UploadRequest uploadRequest)
        {
            IFileSystem tempAreaFs = context.CvdAccesses.MachineFileSystem.GetTempFileSystem();
            // The old name marks the manifest of the interrupted transfer.
            bool oldManifestExists = tempAreaFs.Exists(FileProperties.DiskOnly(OldTransferManifestName));

            FileProperties newManifestFile = FileProperties.DiskOnly(NewTransferManifestName);
            // A new manifest is promoted only when no old one exists, so an existing old manifest
            // is never overwritten.
            if (tempAreaFs.Exists(newManifestFile) && !oldManifestExists)
            {
                tempAreaFs.MoveFile(newManifestFile, OldTransferManifestName);
                oldManifestExists = true;
            }

            if (oldManifestExists)
            {
                IStreamingManifest oldManifestObject;
                try
                {
                    oldManifestObject = BinaryStreamingManifest.GetBinaryStreamingManifest(tempAreaFs, OldTransferManifestName);
                }
                catch (InvalidDataException e)
                {
                    // Both temp manifests are deleted, so the next attempt starts clean.
                    HandleCorruptedTempManifest(tempAreaFs, e);
                    return false;
                }
                
                // Only the same manifest can resume; a different one falls through to a fresh
                // preparation.
                if (oldManifestObject.UniqueIdentifier.Equals(manifestId))
                {
                    // The resume runs on a work item, so DoPrepareUpload returns without sending
                    // its own reply.
                    environment.QueueWorkItem(() => ManifestExistAndIsTheSame(context, tempAreaFs, manifestId, uploadRequest));
                    return true;
                }
            }

            // False makes the caller build a new prepare handler.
            return false;
        }

        /// <summary>
        /// Finishes a resumed preparation on a worker thread. It marks the request as a resume,
        /// mounts the CVD volume's dedup file system with false as the second argument, and
        /// completes the preparation immediately with Success. Setup failures and completion
        /// failures both go to HandleManifestExistAndIsTheSameError.
        /// </summary>
        private void ManifestExistAndIsTheSame(IServerConnector context, IFileSystem tempAreaFs, Signature manifestId, UploadRequest uploadRequest)
        {
            PrepareUploadCompletion completion;
            try
            {
                logger.TraceFormat("Manifest with id '{0}' was found - resuming upload", manifestId);

                // Set before the completion object is built, so the completion sees the request as
                // a resume.
                uploadRequest.IsResume = true;
                // The same second argument (false) that PrepareUploadHandler uses when mounting
                // for a fresh upload.
                IFileSystem dedupFileSystem = environment.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume, false);
                completion = new PrepareUploadCompletion(this, context, uploadRequest, manifestId, dedupFileSystem, blockSize, context.ShouldStop, environment.ServerCommonEnvironment.MetaDataCache);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                HandleManifestExistAndIsTheSameError(context, tempAreaFs, uploadRequest, e);
                return;
            }
            // Completes at once with Success instead of waiting for a manifest transfer from the
            // client.
            completion.UnsafeOnComplete(ServerError.Success, ActionUtils.DoNothing,
                                        e => HandleManifestExistAndIsTheSameError(context, tempAreaFs, uploadRequest, e));
        }

        /// <summary>
        /// Both non-fatal branches end the connection instead of replying. Invalid manifest data
        /// also deletes the temp manifests, so the client's next attempt prepares a fresh upload.
        /// Fatal exceptions are rethrown.
        /// </summary>
        private void HandleManifestExistAndIsTheSameError(IServerConnector context, IFileSystem tempAreaFs, UploadRequest uploadRequest, Exception exception)
        {
            // Checked before the fatality test, so a corrupt manifest always takes the cleanup
            // path.
            if (exception is InvalidDataException)
            {
                HandleCorruptedTempManifest(tempAreaFs, exception);
                logger.ErrorFormat("Failed to prepare upload for id {0}, request-id={1}, error: {2}", context.DeviceId, uploadRequest.RequestId, exception.Message);
                DisconnectClient(context.DeviceId, TerminationSource.Network, () => { });
                return;
            }

            if (ExceptionUtils.IsExceptionFatal(exception))
            {
                throw exception;
            }

            // Any other non-fatal error also ends the connection, leaving the temp manifests in
            // place.
            logger.ErrorFormat("Failed to prepare upload for id {0}, request-id={1}, error: {2}", context.DeviceId, uploadRequest.RequestId, exception.Message);
            DisconnectClient(context.DeviceId, TerminationSource.Network, () => { });
        }

        /// <summary>
        /// Deletes both the new and the old transfer manifest after logging the corruption.
        /// </summary>
        private static void HandleCorruptedTempManifest(IFileSystem tempAreaFs, Exception e)
        {
            logger.Warn("Old manifest file is corrupted.", e);
            tempAreaFs.DeleteFile(FileProperties.DiskOnly(NewTransferManifestName));
            tempAreaFs.DeleteFile(FileProperties.DiskOnly(OldTransferManifestName));
        }
        /// <summary>
        /// Admits or refuses an upload in a fixed order: reset the branch reflector id, refuse
        /// while flattening is needed (and schedule it), refuse while the previous request is still
        /// cleaning up, sync versions, check rights, then register the request, its sub-transaction
        /// and a throttle handle. After that it either queues a resume or builds a fresh prepare
        /// handler. Each refusal sends one OnPrepareResponse, and the throttle-threshold refusal
        /// and the exception handlers also clear the request state.
        /// </summary>
        private void DoPrepareUpload(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo, bool isCommittingUpload, Signature manifestId, long numOfFiles)
        {
            try
            {
                // Uploads go to the server directly, so any branch reflector recorded for the
                // device is cleared first.
                ResetBranchReflectorId(context);
                // Flattening is judged against the connection's own config environment.
                if (context.CvdAccesses.MachineFileSystem.IsFlatteningNeeded(context.ConfigEnvironmentSupplier.ConfigEnvironment))
                {
                    HandleThrottledReasonWaitingForFlattening(context, requestId, endPointImgInfo);
                    return;
                }

                // A device whose previous request is still being cleaned up is refused with
                // ThresholdExceeded; it can retry later.
                if (connectedClientsTracker.IsClientDuringCleanup(context.DeviceId))
                {
                    HandleThrottledReasonPreviousRequestCleanupInProgress(context, requestId);
                    return;
                }

                logger.InfoFormat("Upload preparation phase started, client version='{0}', manifest-id={1}", endPointImgInfo.MachineImageVersion, manifestId);

                // Runs before the rights check and before the version comparison, so both see the
                // synced state.
                CvdUtils.SyncVersions(context, endPointImgInfo.MachineImageVersion);

                // VerifyUploadRights sends its own refusal reply.
                if(!VerifyUploadRights(context, requestId, endPointImgInfo))
                {
                    return;
                }
                // A client ahead of the server is still accepted; it is only logged as a likely
                // upload after a server-side restore.
                if (endPointImgInfo.MachineImageVersion > context.CvdAccesses.Info.MachineVersion)
                {
                    logger.InfoFormat("Prepare Upload: server-version='{0}' is lower than client-version='{1}' !! Assuming post server restore upload.", context.CvdAccesses.Info.MachineVersion, endPointImgInfo.MachineImageVersion);
                }

                // From here on the request is registered and counted as an active upload, so later
                // refusals must clear it.
                UploadRequest request = SetUploadState(context, requestId, endPointImgInfo, isCommittingUpload);

                // Stores the sub-transaction row in the database and copies the generated id back
                // onto the request's transaction info.
                InitSubTransactionInfo(context, request.TransactionInfo, true);
                // A null handle means the upload throttle refused the request.
                request.UploadThrottleHandle = UploadThrottleHandler(context, numOfFiles);
                if (request.UploadThrottleHandle == null)
                {
                    HandleThrottleReasonUploadThresholdHasBeenReached(context, requestId, endPointImgInfo);
                    return;
                }

                // When the same manifest is already staged, the resume is queued and no reply is
                // sent here; the resume path completes the preparation itself.
                if (CompleteIfManifestExists(context, manifestId, request))
                    return;

                // The handler receives the manifest the client sends next and finishes the
                // preparation through PrepareUploadCompletion.
                request.DataHandler = PrepareUploadHandler(this, context, request, manifestId, blockSize, context.ShouldStop);
                // Only committing uploads move the assignment to Committing, and only once the
                // preparation is accepted.
                if (isCommittingUpload)
                {
                    CvdUtils.SetAssignmentStatus(context.CvdAccesses.Info, endPointImgInfo, null, AssignmentStatus.Committing);
                }

                activityLogger.InfoFormat("[{0}] PrepUpload start", context.CvdAccesses.Info.PvdId);
                // Success with the resume flag false tells the client to start sending the
                // manifest.
                context.Callback.OnPrepareResponse(requestId, ServerError.Success, false);
            }
            catch (RemoteStorageException e)
            {
                HandleDoPrepareUploadException(requestId, context, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (NotEnoughDiskSpaceException e)
            {
                HandleDoPrepareUploadException(requestId, context, e, new NotEnoughDiskSpaceError(e.DriveLetter));
            }
            catch (Exception e)
            {
                HandleDoPrepareUploadException(requestId, context, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Throttle refusal while the device is still in cleanup. It clears the request state,
        /// counts the reason, and answers ThresholdExceeded.
        /// </summary>
        private static void HandleThrottledReasonPreviousRequestCleanupInProgress(IServerConnector context, long requestId)
        {
            logger.InfoFormat("Upload preparation denied since device {0} has not finished previous request cleanup, request-id={1}", context.DeviceId, requestId);
            // The empty callback means nothing waits for the state removal to finish.
            context.ClearRequestState(requestId, () => { });
            statMgr.Increment(Ralsalia.Common.Stat.CounterNames.ThrottledReasonWaitingForPrevRequestCleanup);
            context.Callback.OnPrepareResponse(requestId, ServerError.ThresholdExceeded, false);
        }

        /// <summary>
        /// Throttle refusal for the upload file threshold. It clears the request that
        /// SetUploadState registered, counts the reason, and answers ThresholdExceeded.
        /// </summary>
        private static void HandleThrottleReasonUploadThresholdHasBeenReached(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo)
        {
            context.ClearRequestState(requestId, () => { });
            statMgr.Increment(Ralsalia.Common.Stat.CounterNames.ThrottledReasonUploadThresholdExceeded);
            logger.InfoFormat("Upload preparation denied since upload threshold has been reached, client version='{0}', request-id={1}", endPointImgInfo.MachineImageVersion, requestId);
            context.Callback.OnPrepareResponse(requestId, ServerError.ThresholdExceeded, false);
        }
        /// <summary>
        /// Schedules flattening for the CVD, so a later retry can pass this gate, then clears
        /// state, counts the reason and answers ThresholdExceeded.
        /// </summary>
        private void HandleThrottledReasonWaitingForFlattening(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo)
        {
            logger.InfoFormat("Upload preparation denied since flattening is needed, client version='{0}', request-id={1}", endPointImgInfo.MachineImageVersion, requestId);
            // Scheduling comes before the reply, so flattening is already queued when the client
            // hears of the refusal.
            CvdUtils.ScheduleFlattening(context.CvdAccesses);
            context.ClearRequestState(requestId, () => { });
            statMgr.Increment(Ralsalia.Common.Stat.CounterNames.ThrottledReasonWaitingToFlatten);
            context.Callback.OnPrepareResponse(requestId, ServerError.ThresholdExceeded, false);
        }

        /// <summary>
        /// Logs only the message, clears any registered request state, and answers with the given
        /// status.
        /// </summary>
        private static void HandleDoPrepareUploadException(long requestId, IServerConnector context, Exception e, ServerError status)
        {
            logger.ErrorFormat("Failed to prepare upload for id {0}, request-id={1}, error: {2}", context.DeviceId, requestId, e.Message);
            context.ClearRequestState(requestId, () => { });
            context.Callback.OnPrepareResponse(requestId, status, false);
        }

        /// <summary>
        /// Refuses uploads from suspended devices and uploads whose base image or layers are no
        /// longer registered. Each refusal sends its own reply and returns false.
        /// </summary>
        private bool VerifyUploadRights(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo)
        {
            ContainerMode mode;
            // CvdSuspendedError tells the client whether the suspension was manual.
            if (ContainerSuspended(context.DeviceId, out mode))
            {
                var suspensionError = new CvdSuspendedError(mode == ContainerMode.ManuallySuspended);
                context.Callback.OnPrepareResponse(requestId, suspensionError, false);
                return false;
            }

            // Collects the base image id and all layer ids the client reports.
            var identifiers = ExtractClientBiIdentifiers(endPointImgInfo);
            // Invalid identifiers are skipped. The first id that does not exist stops the check,
            // since the body returns on its first pass.
            foreach (var id in identifiers.Where(id => !id.Equals(ImageIdentifier.InvalidImageIdentifier) && !serverStorageAdapter.BaseImageExists(id)))
            {
                logger.InfoFormat("Upload preparation phase failed due to non-existing BI:  '{0}'", id);
                context.Callback.OnPrepareResponse(requestId, new ServerError(ServerError.Code.BaseImageNoLongerExists), false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The base image id is always the first element, even when it is invalid; the caller
        /// filters invalid ids out.
        /// </summary>
        private static IEnumerable<ImageIdentifier> ExtractClientBiIdentifiers(EndPointImageInfo endPointImgInfo)
        {
            // Layer ids are appended only when the client sent a layer list.
            IList<ImageIdentifier> result = new List<ImageIdentifier>{endPointImgInfo.ActualBaseImageIdentifier};

            if (endPointImgInfo.ActualLayerIdentifiers != null)
            {
                foreach (var actualLayerId in endPointImgInfo.ActualLayerIdentifiers)
                {
                    result.Add(actualLayerId);
                }
            }
            return result;
        }

        #endregion

        #endregion

        #region PrepareDownload
        /// <summary>
        /// Device provisioning, BI and Win7 migration images count as BI layers for throttling and
        /// assignment status; every other type does not.
        /// </summary>
        private static bool IsBiLayer(ImageType imageType)
        {
            switch (imageType)
            {
                case ImageType.DeviceProvisioning:
                case ImageType.BI:
                    return true;
            }

            return imageType == ImageType.Win7Migration;
        }

        /// <summary>
        /// Prepares a download once InitDownloadState or InitFlrState has taken the request slot. A
        /// cancel left by CancelClientDownload fails this preparation once. Large BI-layer
        /// downloads must get a BI throttle handle. Driver images get the USMT path, the temp area
        /// is cleared, and machine images sync versions. The download manager then creates the
        /// request, which is stored in the context. No success reply is sent here, and every
        /// failure path returns any acquired handle.
        /// </summary>
        private void DoPrepareDownload(IServerConnector context, long requestId, long onBehalfOfId, FullDownloadInfo downloadInfo)
        {
            // Declared outside the try, so every catch can release a handle acquired before the
            // failure.
            ThrottleRequestHandle downloadBiRequestHandle = null;
            try
            {
                ResetBranchReflectorId(context);

                // The cancel flag is one-shot: it fails this preparation with CancelledByUser and
                // is cleared right after the reply.
                if (context.CancelNextDownload)
                {
                    logger.DebugFormat("Failing prepare download due to previous cancel download, id: {0} request id: {1}",
                        context, requestId);
                    context.Callback.OnPrepareResponse(requestId, ServerError.CancelledByUser, false);
                    context.CancelNextDownload = false;
                    return;
                }

                // The throttle applies only to BI layers above the file threshold (default 100).
                // For example, a BI download of 150 files needs a handle, while one of 80 files or
                // any non-BI download does not.
                if(IsBiLayer(downloadInfo.imageInfo.ImageType) &&
                    downloadInfo.numOfFiles > ConfigEnvironment.GetConfigNumericLong("downloadBiFileThreshold", 100L))
                {
                    downloadBiRequestHandle = AquireBiThrottleHandle(context, downloadInfo.numOfFiles);
                    if (downloadBiRequestHandle == null)
                    {
                        HandleThrottleReasonDownloadThresholdHasBeenReached(context, requestId, downloadInfo.imageInfo.ImageIdentifier);
                        return;
                    }
                }

                // Driver downloads carry the USMT path of the device they are for.
                if (downloadInfo.imageInfo.ImageType == ImageType.Drivers ||
                    downloadInfo.imageInfo.ImageType == ImageType.DriversNToolsCaching)
                {
                    // An onBehalfOfId of 0 means the requesting device itself; otherwise the path
                    // belongs to the device the request is made for.
                    downloadInfo.usmtRedirect = GetUsmtLogicalId(onBehalfOfId == 0 ? context.DeviceId : new ContainerId(onBehalfOfId));
                }

                logger.InfoFormat("Download preparation phase started, version={0}, image-type={1}, usmt={2}", downloadInfo.imageInfo.ImageIdentifier.Version, downloadInfo.imageInfo.ImageType, downloadInfo.usmtRedirect);
                // The file-level-restore flag is passed so the helper can tell that kind of temp
                // data apart.
                ClearDownloadTemp(context, downloadInfo.imageInfo.ImageType == ImageType.FileRestore);

                // Only machine images sync the connection's versions with the requested one.
                if (downloadInfo.imageInfo.ImageType.Equals(ImageType.Machine))
                {
                    CvdUtils.SyncVersions(context, downloadInfo.imageInfo.ImageIdentifier.Version);
                }

                // The download manager receives the BI throttle and handle, so it can return the
                // handle later.
                IDownloadManager downloadManager = environment.CreateDownloadManager(context, biThrotlleManager, downloadBiRequestHandle, requestId);
                DownloadRequest state = downloadManager.CreateDownloadRequest(downloadInfo);
                // BI-layer downloads mark the CVD assignment as Downloading as soon as the request
                // exists.
                if (IsBiLayer(downloadInfo.imageInfo.ImageType))
                {
                    CvdUtils.SetAssignmentOperationalStatus(context.CvdAccesses.Info, AssignmentStatus.Downloading);
                }

                // The sub-transaction row is created before the request is stored, so the stored
                // request already carries its database id.
                InitSubTransactionInfo(context, state.TransactionInfo, false);
                context.SetRequestState(requestId, state);
            }
            catch (ServerStatusException e)
            {
                // A ServerStatusException carries the exact status to return to the client.
                ReleaseDownloadBiThrottleHandler(downloadBiRequestHandle);
                context.Callback.OnPrepareResponse(requestId, e.ServerStatus, false);
            }
            catch (RemoteStorageException)
            {
                logger.ErrorFormat("Failing prepare download due to volume malfunction, id: {0}", context);
                HandlePrepareDownloadException(context, requestId, downloadBiRequestHandle, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Failed to prepare download for id {0}, request-id={1}", context.DeviceId, requestId), e);
                HandlePrepareDownloadException(context, requestId, downloadBiRequestHandle, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Inserts the sub-transaction in one update and copies the generated Id back onto the
        /// caller's object, which later updates rely on.
        /// </summary>
        private void InitSubTransactionInfo(IServerConnector context, SubTransaction subTransaction, bool isUpload)
        {
            SubTransaction addedSubTransaction = Storage.RunUpdate(session => CommonStorageOperations.AddSubTransaction(session, subTransaction, true, isUpload, environment.EventLogger));
            // The in-memory sub-transaction has no database id until it is copied here.
            subTransaction.Id = addedSubTransaction.Id;
        }

        /// <summary>
        /// Clears the branch reflector recorded for the device in its own update session.
        /// </summary>
        private void ResetBranchReflectorId(IServerConnector context)
        {
            Storage.RunUpdate(session => CommonStorageOperations.ResetBranchReflectorId(session, context.DeviceId));
        }

        /// <summary>
        /// Marks the CVD assignment as Throttled, counts the reason, and answers ThresholdExceeded.
        /// </summary>
        private void HandleThrottleReasonDownloadThresholdHasBeenReached(IServerConnector context, long requestId, IDVersionIdentifier imageIdentifier)
        {
            CvdUtils.SetAssignmentOperationalStatus(context.CvdAccesses.Info, AssignmentStatus.Throttled);
            logger.DebugFormat("Download has been throttled, version={0}, request-id={1}", imageIdentifier.Version, requestId);
            statMgr.Increment(Ralsalia.Common.Stat.CounterNames.ThrottledReasonDownloadThresholdExceeded);
            context.Callback.OnPrepareResponse(requestId, ServerError.ThresholdExceeded, false);
        }

        #region PrepareDownload Call
        /// <summary>
        /// Chooses the request slot by image type, then runs DoPrepareDownload once any earlier
        /// request in that slot has been terminated. Exceptions thrown here occur before any
        /// throttle handle exists, so null is passed as the handle.
        /// </summary>
        public void PrepareDownload(IServerConnector context, long requestId, long onBehalfOfId, ImageInfo imageInfo, Signature manifestId, long numOfFiles)
        {
            try
            {
                var downloadInfo = new FullDownloadInfo(imageInfo, manifestId) { numOfFiles = numOfFiles };
                // The preparation is deferred into the callback, so it runs only after the slot is
                // free.
                AbortCompletedCallback action = () => DoPrepareDownload(context, requestId, onBehalfOfId, downloadInfo);
                
                // File-level restore has its own slot, so it does not terminate a regular download
                // running on the same connection, and a regular download does not terminate it.
                if (imageInfo.ImageType == ImageType.FileRestore)
                {
                    InitFlrState(context, requestId, action);
                }
                else
                {
                    InitDownloadState(context, requestId, action);
                }
            }
            catch (RemoteStorageException)
            {
                logger.ErrorFormat("Failing init download due to volume malfunction, id: {0}", context);
                HandlePrepareDownloadException(context, requestId, null, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Failed to init download for id {0}, request-id={1}", context.DeviceId, requestId), e);
                HandlePrepareDownloadException(context, requestId, null, ServerError.InternalError);
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Returns any BI throttle handle, then answers with the given status.
        /// </summary>
        private void HandlePrepareDownloadException(IServerConnector context, long requestId, ThrottleRequestHandle downloadBiRequestHandle, ServerError status)
        {
            if(downloadBiRequestHandle != null) 
                ReleaseDownloadBiThrottleHandler(downloadBiRequestHandle);

            context.Callback.OnPrepareResponse(requestId, status, false);
        }
        #endregion

        #endregion

        #region UpdateDownloadDedupProgress
        #region UpdateDownloadDedupProgress Call
        /// <summary>
        /// Records download dedup progress for the device. Values are clamped, so done never
        /// exceeds total; for example 120 of 100 files is stored as 100 of 100. The values are then
        /// stored as signed longs with the final flag false.
        /// </summary>
        public void UpdateDownloadDedupProgress(IServerConnector context, ulong totalFileDone, ulong totalFileCount,
                                                ulong totalByteDone, ulong totalByteCount, bool isFirstUpdate)
        {
            logger.DebugFormat("UpdateDownloadDedupProgress - FileDone {0} FileTotal {1} ByteDone {2} ByteTotal {3}", 
                totalFileDone, totalFileCount, totalByteDone, totalByteCount);
            // Clamping happens before the casts to long.
            if (totalFileDone > totalFileCount)
            {
                totalFileDone = totalFileCount;
            }
            if (totalByteDone > totalByteCount)
            {
                totalByteDone = totalByteCount;
            }

            // The false last argument distinguishes download progress from the upload figures that
            // Upload stores with true.
            Environment.ServerStorageAdapter.UpdateContainerCounter(context.DeviceId,
                (long) totalFileDone, (long) totalFileCount, 
                (long) totalByteDone, (long) totalByteCount, false);

            if (isFirstUpdate)
            {
                // Set device as dedup activation status
                CvdUtils.SetAssignmentOperationalStatus(context.CvdAccesses.Info, AssignmentStatus.Downloading);
            }
        }
        #endregion
        #endregion

        #region OpenStream
        #region OpenStream Call
        /// <summary>
        /// Forwards a stream open to the request's data handler. A missing request or handler
        /// answers InvalidParameter and still asks for the next call, so the connection keeps
        /// reading.
        /// </summary>
        public void OpenStream(IServerConnector context, long requestId, int streamId, TransferStreamInfo info)
        {
            ForwardToDataHandler(context, requestId, dh => dh.OpenStream(streamId, info, context.ReceiveNextCall, new ServerToClientXmit(context.Callback, requestId)), true, true);
        }
        #endregion
        #endregion

        #region XmitStreamBlock
        #region XmitStreamBlock Call
        /// <summary>
        /// Same forwarding and fallback as OpenStream, for each arriving block.
        /// </summary>
        public void XmitStreamBlock(IServerConnector context, long requestId, int streamId, byte[] block, bool isLast)
        {
            ForwardToDataHandler(context, requestId, dh => dh.StreamBlockArrived(streamId, block, isLast, context.ReceiveNextCall), true, true);
        }
        #endregion
        #endregion

        #region XmitComplete
        #region XmitComplete Call
        /// <summary>
        /// An error reply is sent back only when the client reported success. A failing client is
        /// not answered with another error, and no next call is requested.
        /// </summary>
        public void XmitComplete(IServerConnector context, long requestId, ServerError status)
        {
            ForwardToDataHandler(context, requestId, dh => dh.XmitComplete(status), sendXmitOnError:status.IsSuccess, needToReceiveNext: false);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Looks up the request by id and hands its data handler to the action. When either the
        /// request or its handler is missing, it optionally sends InvalidParameter and optionally
        /// requests the next call, then returns without running the action.
        /// </summary>
        private static void ForwardToDataHandler(IServerConnector context, long requestId, Action<IDataHandler> action, bool needToReceiveNext, bool sendXmitOnError)
        {
            ServerRequest state = context.GetRequestState(requestId);

            // The request may already have been cleared by a completion or a termination.
            if (state == null)
            {
                logger.TraceFormat("ForwardToDataHandler: state for request-id={0} not found, returning.", requestId);

                if (sendXmitOnError)
                {
                    context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.InvalidParameter));
                }
                
                // Skipping this would leave the connection waiting for a call that is never
                // requested.
                if (needToReceiveNext)
                {
                    context.ReceiveNextCall();
                }
                
                return;
            }
            // The request can exist before its handler is assigned, as in Upload, which sets
            // DataHandler last.
            if (state.DataHandler == null)
            {
                logger.TraceFormat("data handler for request-id={0} not found, returning.", requestId);

                if (sendXmitOnError)
                {
                    context.Callback.XmitComplete(requestId, new ServerError(ServerError.Code.InvalidParameter));
                }
                
                if (needToReceiveNext)
                {
                    context.ReceiveNextCall();
                }
                return;
            }

            // Only reached when both the request and its data handler exist.
            action(state.DataHandler);
        }
        #endregion

        #endregion

        #region Upload
        #region Upload Call

        /// <summary>
        /// Turns a prepared upload into a data transfer. The CVD accessor is refreshed read/write,
        /// the file manager and data handler are built around the staged and combined file systems,
        /// and the counts skipped by dedup are stored as already done. An unknown request id
        /// returns silently, after the accessor refresh.
        /// </summary>
        public void Upload(IServerConnector context, long requestId)
        {
            // Refresh the context data in case the filesystem was changed after the DB context was initialized.
            context.CvdAccesses = CvdUtils.CreateCvdAccessor(context.CvdAccesses.Info, false /* We want a read/write instance */);

            // The cast assumes the id belongs to an upload request.
            var request = (UploadRequest)context.GetRequestState(requestId);
            if (request == null)
            {
                logger.TraceFormat("Upload: state for request-id={0} not found, returning.", requestId);
                return;
            }

            logger.InfoFormat("Initializing upload, ready for file data transmission (entry count: {0}, data size: {1}, request-id: {2}).", StringUtils.FormatNumber(request.PostDedupFiles), StringUtils.FormatNumber(request.PostDedupBytes), requestId);
            activityLogger.InfoFormat("[{0}] Upload start", context.CvdAccesses.Info.PvdId);

            // The completion object's callbacks are handed to the file manager below, so the end
            // of each block and of the whole upload reports back through it.
            var completion = new UploadCompletion(this, context, request, environment.ComplianceCalculator);
            // Receives files into the temp area and staging area, reading existing content through
            // the combined opener and the current version's signature store.
            IStreamManager fileManager = new ServerMultiFileManager(context.CvdAccesses.MachineFileSystem.GetTempFileSystem(),
                                                                    context.CvdAccesses.MachineFileSystem.GetCombinedFileOpener(),
                                                                    request.CurrentVersionFileSignatureStore, context.CvdAccesses.MachineFileSystem.GetStagingArea(),
                                                                    environment.ChunkStoreCache,
                                                                    completion.OnComplete,
                                                                    completion.OnBlockComplete,
                                                                    request.UploadFileConstructor,
                                                                    true,
                                                                    environment.ServerCommonEnvironment.MetaDataCache,
                                                                    0,
                                                                    false,
                                                                    ServerCommonEnvironment.NetEnvironment,
                                                                    environment,
                                                                    context.CvdAccesses.Info);

            // The data handler pairs the file manager with a new execution controller.
            IDataHandler handler = new DataHandler(fileManager, environment.CreateExecutionController(), true);

            // Files and bytes removed by dedup count as already transferred. For example, 1000
            // files with 250 left after dedup gives 750 duplicates.
            long duplicateFiles = request.TotalFiles - request.PostDedupFiles;
            long duplicateBytes = request.TotalBytes - request.PostDedupBytes;

            logger.TraceFormat("Total files: {0}, files to actually upload: {1}, no need to upload: {2}",
                            request.TotalFiles, request.PostDedupFiles, duplicateFiles);

            logger.TraceFormat("Total bytes: {0}, bytes to actually upload: {1}, no need to upload: {2}",
                           request.TotalBytes, request.PostDedupBytes, duplicateBytes);

            // The true last argument marks these as upload figures.
            serverStorageAdapter.UpdateContainerCounter(context.DeviceId, duplicateFiles, request.TotalFiles, duplicateBytes, request.TotalBytes, true);

            // Assigned last, so streaming calls only reach the handler once everything else is set
            // up.
            request.DataHandler = handler;
        }

        /// <summary>
        /// Receives a file into a per-task temp folder derived from the token, under "Temp\" and
        /// named after the token. A leftover from an earlier attempt is deleted first; if that
        /// fails the client gets RemoteStorageNotAvailable. On completion the file is moved to the
        /// token name.
        /// </summary>
        public void SimpleUpload(IServerConnector context, long requestId, long token)
        {
            var request = (SimpleUploadRequest)context.GetRequestState(requestId);

            // The folder comes from the work task id encoded in the token.
            string tempDirectory = StaticUtils.ConstructTaskTempStorageLocation(SysreportTokenGenerator.GetWorkTaskId(token));
            var tempAreaFs = new MountedFileSystem(environment.VolumeMounter.MountDedupFileSystem(ServerCommonEnvironment.DefaultVolume), tempDirectory);
            var tempFileName = StringUtils.ConcatPath("Temp\\", token.ToString(CultureInfo.InvariantCulture));
            var tempFileProperties = FileProperties.DiskOnly(tempFileName);

            // The stream is opened with Overwrite, but the leftover is deleted up front so its
            // removal can fail cleanly before the transfer starts.
            if (tempAreaFs.Exists(tempFileProperties))
            {
                try
                {
                    tempAreaFs.DeleteFile(tempFileProperties);
                }
                catch (Exception e)
                {
                    logger.Warn(String.Format("Unable to delete partially uploaded file {0}", tempFileName), e);
                    context.Callback.OnSimpleUploadComplete(request.RequestId, ServerError.RemoteStorageNotAvailable);
                    return;
                }
            }

            logger.InfoFormat("Initializing simple upload, ready for file data transmission request-id: {0}).", requestId);

            // The move to the final name runs only when SimpleUploadCompletion invokes it.
            var completion = new SimpleUploadCompletion(environment.ServerCommonEnvironment, context, request, () =>
            {
                tempAreaFs.MoveFile(tempFileProperties, token.ToString(CultureInfo.InvariantCulture));
            });

            // The file is created only when the stream manager first needs it.
            IStreamManager fileManager = new SelfOpeningMetaStreamManager(() => tempAreaFs.CreateFile(tempFileProperties, FileStreamFlags.Overwrite),
                                                                            completion.OnComplete, environment.ChunkStoreCache);

            IDataHandler handler = new DataHandler(fileManager, environment.CreateExecutionController(), true);

            request.DataHandler = handler;
        }
        #endregion
        #endregion
        #region ConfirmCommit
        #region ConfirmCommit Call
        /// <summary>
        /// Commits a finished upload in three steps: CVD files to the new version, CVD users from
        /// the profiles stored at authentication, then the CVD database record.
        /// </summary>
        public void ConfirmCommit(IServerConnector context, long requestId, ImageVersion postVersion)
        {
            logger.InfoFormat("Confirmed commit for CVD {0} to version {1}, request-id={2}", context.CvdAccesses.Info.PvdId, postVersion, requestId);

            // Files are committed before the database, so the database never points at a version
            // whose files were not committed.
            CvdUtils.CommitCvdFiles(context, postVersion);
            CvdUtils.UpdateCvdUsers(context.CvdAccesses.Info, (UserProfile[])context.GetAttribute(PvdUserProfilesAttribute));
            CvdUtils.CommitCvdDb(context.CvdAccesses.Info, postVersion);
        }
        #endregion
        #endregion
        
        #region Download

        #region Download Call
        /// <summary>
        /// Sends the next part of a prepared download using the connection's block size and the
        /// client's reported progress figures.
        /// </summary>
        public void Download(IServerConnector context, long requestId, long filesCurrent, long filesTotal, long filesDownload,
                             long bytesCurrent, long bytesTotal, long bytesDownload)
        {
            // The cast assumes the id belongs to a download request.
            DownloadRequest request = (DownloadRequest)context.GetRequestState(requestId);
            if (request == null)
            {
                logger.TraceFormat("Download: state for request-id={0} not found, returning.", requestId);
                // A missing request lowers the active-download count and publishes the new value
                // as a sparse metric.
                statMgr.Decrement(Ralsalia.Common.Stat.CounterNames.NumActiveDownloads);
                CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricType.ServerActiveDownloads, statMgr.Get(Ralsalia.Common.Stat.CounterNames.NumActiveDownloads));
                return;
            }
            // Transfer pacing and progress handling live in the download manager.
            request.DownloadManager.TransferData(blockSize, filesCurrent, filesTotal, filesDownload,
                bytesCurrent, bytesTotal, bytesDownload);
        }
        #endregion

        #endregion
        #region ConfirmDownloadComplete
        #region ConfirmDownloadComplete Call
        /// <summary>
        /// Hands the client's final status to the download manager; an unknown request id is
        /// ignored.
        /// </summary>
        public void ConfirmDownloadComplete(IServerConnector context, long requestId, ServerError finalStatus)
        {
            DownloadRequest request = (DownloadRequest)context.GetRequestState(requestId);
            if (request == null)
            {
                logger.TraceFormat("ConfirmDownloadComplete: state for request-id={0} not found, returning.", requestId);
                return;
            }
            // Finish receives the status exactly as the client reported it.
            request.DownloadManager.Finish(finalStatus);
        }
        #endregion
        #endregion
        #region UpdateStatus (Pusher)
        #region UpdateStatus Call

        /// <summary>
        /// <seealso cref="ILocalServer.UpdateStatus"/>
        /// </summary>
        public void UpdateStatus(IServerConnector context, DesktopServiceStatus newStatus)
        {
            // Stores the reported desktop status and transfer progress in one update session.
            ContainerId containerId = context.DeviceId;
            logger.TraceFormat("Received UpdateStatus: device-id={0}, status={1}", containerId, newStatus);
            Storage.RunUpdate(s => Environment.ServerStorageOperations.UpdateStatusAndTransferProgress(s, containerId, newStatus));
        }
        #endregion
        #endregion

        #region OnDemamnd Download
        #region Demand Download

        #region Download File
        /// <summary>
        /// <seealso cref="ILocalServer.DownloadFile"/>
        /// </summary>
        public void DownloadFile(IServerConnector context, long requestId, Signature dataSignature,
                                 Signature metaSignature)
        {
            // Queues a file to be sent ahead of the rest of the running download. Requests from
            // suspended devices and unknown request ids are ignored without any reply.
            logger.TraceFormat("Urgent file download, data-signature='{0}', meta-signature={1}, request-id={2}", dataSignature, metaSignature, requestId);

            ContainerMode mode;
            // Unlike DownloadFileData, no suspension error is returned here.
            if (ContainerSuspended(context.DeviceId, out mode))
            {
                return;
            }

            var request = (DownloadRequest)context.GetRequestState(requestId);
            if (request == null)
            {
                return;
            }

            // Both the data and meta signatures identify the file to push to the front of the
            // queue.
            request.DownloadManager.AddPriorityFile(dataSignature, metaSignature);
        }
        #endregion
        #region Download File On Demamnd

        #region Download File Data
        /// <remarks>
        /// <seealso cref="ILocalServer.DownloadFileData"/>
        /// </remarks>
        public void DownloadFileData(IServerConnector context, long requestId, string path, Signature dataSignature, long size, int source)
        {
            // Serves file data on demand. The first call for a request id builds the on-demand
            // request, stores it and starts its transfer. Later calls with the same id reuse it
            // and only add the next demanded file.
            logger.TraceFormat("Urgent file data download, path='{0}', data-signature='{1}', size='{2}', source='{3}', request-id={4}",
                path, dataSignature, size, source, requestId);

            // Suspended devices get CvdSuspendedError, with the manual flag.
            ContainerMode mode;
            if (ContainerSuspended(context.DeviceId, out mode))
            {
                context.Callback.XmitComplete(requestId, new CvdSuspendedError(mode == ContainerMode.ManuallySuspended));
                return;
            }

            // The cast assumes the id belongs to an on-demand request.
            var request = (OnDemandDownloadRequest)context.GetRequestState(requestId);
            if (request == null)
            {
                logger.DebugFormat("Initializing on demand file supplier for request-id {0}", requestId);

                // Indexes where machine files can be opened, so the supplier can find the demanded
                // files.
                FileOpenerIndex fileOpenerIndex = DownloadManager.CreateMachineDownloadFileOpenerIndex(environment, context);

                var requestCleaner = new RequestCleaner(context, requestId, "DemandFileData");
                var dataSupplier = new OnDemandFileSupplier(environment.ServerCommonEnvironment.NetEnvironment, fileOpenerIndex, context.CvdAccesses.MachineFileSystem.GetDedupIndex(),
                                                            new OptimizationOptions(context.ConfigEnvironmentSupplier), requestCleaner.OnComplete);
                
                request = new OnDemandDownloadRequest(requestId, dataSupplier);
                request.DataHandler = new DataHandler(dataSupplier, environment.CreateExecutionController(),
                                                           true);

                // The request is stored before the transfer begins, so calls triggered by the
                // transfer find it.
                context.SetRequestState(requestId, request);


                // The transfer runs asynchronously from here, using the connection's block size.
                var connector = new ServerToClientXmit(context.Callback, requestId);
                var dataTransferer = new DataTransferer(dataSupplier, blockSize, connector);
                dataTransferer.BeginTransfer();
            }

            // Runs for both new and existing requests, so the current call's file is always
            // queued.
            request.Demander.DemandFile(path, dataSignature, size, source);
        }
        #endregion

        #endregion
        #endregion
        #endregion

        #region Disconnect

        #region Disconnect Call

        /// <remarks>
        /// <seealso cref="ILocalServer.Disconnect"/>
        /// </remarks>
        public void Disconnect(IServerConnector context)
        {
            //Do not remote the client if it was not authenticated.
            if (context.DeviceId == null)
            {
                // Unauthenticated connections were never registered, so there is nothing to
                // remove.
                return;
            }

            // Removes this connection object from the tracker, then marks the device disconnected
            // and clears its server assignment.
            RemoveClient(context);
        }

        /// <remarks>
        /// <seealso cref="ILocalServer.DisconnectAndKeepTrack"/>
        /// </remarks>
        public void DisconnectAndKeepTrack(IServerConnector context)
        {
            //Do not remote the client if it was not authenticated.
            if (context.DeviceId == null)
            {
                return;
            }

            // Marks the device disconnected while keeping its server assignment. The connection is
            // not removed from the tracker here.
            DisconnectDevice(context.DeviceId, true);
        }

        /// <summary>
        /// Removes the device from the tracker and then closes its connection. The finally block
        /// makes sure the callback is eventually invoked even if the removal throws.
        /// </summary>
        public void DisconnectClient(ContainerId containerId, TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            logger.InfoFormat("DisconnectClient request, containerId=[{0}]", containerId);

            IServerConnector contextToDisconnect = null;
            try
            {
                // RemoveClientAndSetAsDisconnected also updates the database and may republish.
                contextToDisconnect = RemoveClientAndSetAsDisconnected(containerId);
            }
            finally
            {
                // A null context here means the device was not connected, and the callback is run
                // directly.
                DisconnectFromNetwork(containerId, contextToDisconnect, terminationSource, callback);
            }
        }

        /// <summary>
        /// Closes the connection when there is one; disconnect errors are only logged. Without a
        /// connection the callback runs at once, so waiters such as DisconnectCompletionHandler
        /// still count this client.
        /// </summary>
        private static void DisconnectFromNetwork(ContainerId containerId, IServerConnector contextToDisconnect, TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            if (contextToDisconnect != null)
            {
                try
                {
                    contextToDisconnect.DisconnectClient(terminationSource, callback);
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to disconnect container with id " + containerId, e);
                }
            }
            else
            {
                // Called before logging, so waiters are released even though there was nothing to
                // disconnect.
                callback();
                logger.InfoFormat("Can't disconnect client {0} because it wasn't connected.", containerId);
            }
        }

        /// <summary>
        /// The tracker runs the action as part of removing by device id and returns the removed
        /// connection or null.
        /// </summary>
        private IServerConnector RemoveClientAndSetAsDisconnected(ContainerId containerId)
        {
            return connectedClientsTracker.RemoveById(containerId, RemoveClientAndSetAsDisconnectedAction);
        }

        /// <summary>
        /// Clears the device's server assignment whether or not the tracker held it; republishing
        /// happens only when a client was actually removed.
        /// </summary>
        private void RemoveClientAndSetAsDisconnectedAction(ContainerId deviceId, bool removed)
        {
            // keepTrack false clears the server assignment.
            SetClientAsDisconnected(deviceId, false);

            //Update server to accept incoming connections if capacity was freed.
            if (removed)
            {
                PublishServerIfNeeded();
            }
        }
        #endregion

        #endregion    

        #region RestartDevice
        /// <summary>
        /// <seealso cref="ILocalServer.RestartClient"/>
        /// </summary>
        public void RestartClient(ContainerId containerId)
        {
            // Only a device connected to this server can be restarted; a failing callback is
            // logged and not rethrown.
            logger.InfoFormat("RestartDevice request, containerId=[{0}]", containerId);

            IServerConnector context = connectedClientsTracker.GetConnectedClient(containerId);
            if (context != null)
            {
                try
                {
                    context.Callback.Restart();
                }
                catch (Exception e)
                {
                    logger.Warn(String.Format("Failed to restart client (id {0})", context.DeviceId), e);
                }
            }
        }

        /// <summary>
        /// Reloads configuration, passing the "serverGuidLocation" key in the list handed to
        /// BeforeConfigReload, then applies the log level. Publishing runs before unpublishing, so
        /// a capacity change in either direction is applied.
        /// </summary>
        public void RefreshConfiguration()
        {
            // The key list is handed to the environment before the reload; how it is used is up to
            // BeforeConfigReload.
            ServerCommonEnvironment.BeforeConfigReload(new List<string> { "serverGuidLocation" });

            // Only changes the level when "rootLogLevel" is configured.
            ResetLogLevel();
            PublishServerIfNeeded();
            UnpublishServerIfNeeded();
        }
        /// <summary>
        /// Applies "rootLogLevel" to the log adapter; without the key the current level is kept.
        /// </summary>
        private void ResetLogLevel()
        {
            if (ConfigEnvironment.HasConfigString("rootLogLevel"))
            {
                string logLevel = ConfigEnvironment.GetConfigString("rootLogLevel");
                logger.DebugFormat("Setting log level to {0}", logLevel);
                LogAdapter.SetLogLevel(logLevel);
            }
        }
        #endregion

        #region SyncVolumes
        /// <summary>
        /// Flushes the SIS change log of every mounted volume listed by the query.
        /// </summary>
        public void SyncVolumes()
        {
            logger.InfoFormat("Synchronizing volumes: flushing SIS transaction logs");

            /* for SIS: flush the change log. */
            IList<Volume> volumeList = Storage.RunQuery(session => CommonStorageOperations.GetMountedVolumeList(session, false, false));
            // Volumes are synced one at a time; an exception stops the remaining volumes.
            foreach (var vol in volumeList)
            {               
                environment.VolumeSynchronizer.SyncSis(vol);
            }
        }
        #endregion

        #region Proxy Sub Transactions

        /// <summary>
        /// Records a sub-transaction performed by a proxy on behalf of the connection's CVD, with
        /// the proxy's counts, sizes, status and this server's id.
        /// </summary>
        public void AddProxySubTransaction(IServerConnector context, ServerError status, TransactionType transactionType, ImageIdentifier biIdentifier,
                                           DateTime startTime, DateTime endTime, long totalDataCount, long postDedupDataCount,
                                           long totalDataSize, long postDedupDataSize, long preLzTransferSize, long actualTransferSize)
        {
            PvdId cvdId = context.CvdAccesses.Info.PvdId;
            string cvdName = context.CvdAccesses.Info.Name;
            SubTransaction subTransaction;
            // A BI id of 0 means no base image, so the sub-transaction is tied to the version
            // only.
            if (biIdentifier.ID != 0)
            {
                BaseImage baseImage = Environment.ServerStorageAdapter.GetBaseImage(biIdentifier);
                subTransaction = new SubTransaction(cvdId, cvdName, startTime, endTime, transactionType, baseImage);
            }
            else
            {
                subTransaction = new SubTransaction(cvdId, cvdName, startTime, endTime, transactionType, biIdentifier.Version);
            }

            // The server id is stamped here rather than taken from the proxy.
            subTransaction.ServerId = environment.ServerCommonEnvironment.ServerId;
            subTransaction.TotalFileCount = totalDataCount;
            subTransaction.PostDedupFileCount = postDedupDataCount;
            subTransaction.TotalDataSize = totalDataSize;
            subTransaction.PostDedupDataSize = postDedupDataSize;
            subTransaction.PreLzTransferSize = preLzTransferSize;
            subTransaction.ActualTransferSize = actualTransferSize;
            subTransaction.Status = status;

            // Stored through the same database updater the download completion path uses; the
            // false flag is passed with it.
            var databaseUpdater = new DownloadCompletionUpdateDatabase(Environment, context);
            databaseUpdater.StoreSubTransaction(subTransaction, false);
        }

        #endregion

        #region Web Access Activation

        /// <summary>
        /// Authenticates the activation user against AD with the descrambled password. Without
        /// auto-create, the local SID is bound to that user. With auto-create, a CVD creation task
        /// is queued for the device, which requires auto-creation to be enabled or the device to
        /// have an RVM instance id, and requires the device to have no CVD yet.
        /// </summary>
        public void Activate(IServerConnector context, long requestId, string localUserSid, string activationUser, string activationPassword, bool autoCreate)
        {
            logger.DebugFormat("Received Activate: request-id={0}, localUserSid={1}, activationUser={2}, autoCreate={3}", requestId, localUserSid, activationUser, autoCreate);

            SecurityIdentifier activationSid;
            // The client sends the password scrambled; it is descrambled only for the AD check.
            string password = ServerCommonEnvironment.Scrambler.Descramble(activationPassword);
            ServerError result = ServerCommonEnvironment.AdUserAuthenticator.Authenticate(activationUser, password, out activationSid);
            // A successful result without a SID is also treated as a failure.
            if (!result.IsSuccess || activationSid == null)
            {
                logger.TraceFormat("Activate failed with error: {0}", result);
                context.Callback.OnActivate(requestId, result);
                return;
            }

            // Non-auto-create activation ends here with Success; the binding is added only when
            // the SID is not already mapped.
            if (!autoCreate)
            {
                UpdateWebAccessActivationBindingIfNeeded(context.CvdAccesses.Info.PvdId, localUserSid, activationUser, activationSid);
                context.Callback.OnActivate(requestId, ServerError.Success);
                return;
            }

            // Loaded with its related objects, because the RVM instance id is needed below.
            Container container = serverStorageAdapter.GetContainerWithObjects(context.DeviceId);
            // Devices with an RVM instance id may auto-create even when "enableCvdAutoCreation" is
            // off.
            if (!ConfigEnvironment.GetConfigBool("enableCvdAutoCreation", false) && container.RvmInstanceId == null)
            {
                logger.TraceFormat("Activate failed - CVD auto-creation is disabled");
                context.Callback.OnActivate(requestId, new ServerError(ServerError.Code.PvdNotAssigned));
                return;
            }

            // A device that already has a CVD cannot auto-create another and gets
            // AlreadyAuthenticated.
            if (DeviceWasAlreadyAssigned(context.DeviceId))
            {
                context.Callback.OnActivate(requestId, new ServerError(ServerError.Code.AlreadyAuthenticated));
                return;
            }

            // The pending state is set before the task is queued, so the device shows as awaiting
            // CVD creation while the task waits.
            serverStorageAdapter.SetPendingState(context.DeviceId, PendingState.PendingCvdCreation);
            // The task state carries everything the creation task needs: the device, both SIDs,
            // the user, the request time in UTC, and the RVM instance id.
            var taskState = new AutoCreateCvdTaskSerializableState(context.DeviceId, localUserSid, activationSid.ToString(), activationUser,
                                                                   ServerCommonEnvironment.TimeService.UtcNow, container.RvmInstanceId);
            // The creation runs later as a server task; Success here only means the task was
            // queued.
            environment.WorkQueue.EnqueueTask(WorkTasks.AutoCreateCvdTask, taskState.Serialize(), null, TaskDispatcherType.ServerTask);
            context.Callback.OnActivate(requestId, ServerError.Success);
        }

        /// <summary>
        /// Adds a binding, with no local user name, only for SIDs that are not mapped yet.
        /// </summary>
        private void UpdateWebAccessActivationBindingIfNeeded(PvdId cvdId, string localUserSid, string activationUser, SecurityIdentifier activationSid)
        {
            if (!IsUserMapped(cvdId, localUserSid))
            {
                AddWebAccessActivationBinding(cvdId, null, localUserSid, activationUser, activationSid.ToString());
            }
        }

        /// <summary>
        /// A SID counts as mapped only when a CVD user has that local SID and a non-empty
        /// activation SID; a matching local SID without an activation SID does not count.
        /// </summary>
        private bool IsUserMapped(PvdId cvdId, string sid)
        {
            IList<CvdUserProfile> cvdUsers = Storage.RunQuery(session => CommonStorageOperations.FetchCvdUsers(session, cvdId));
            foreach (CvdUserProfile cvdUser in cvdUsers)
            {
                // Assumes every CVD user record carries a LocalSid, since Equals is called on it
                // directly.
                if (cvdUser.LocalSid.Equals(sid) && !string.IsNullOrEmpty(cvdUser.ActivationSid))
                {
                    logger.TraceFormat("SID '{0}' has already been mapped", sid);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for an existing device that already has a CVD id.
        /// </summary>
        private bool DeviceWasAlreadyAssigned(ContainerId containerId)
        {
            Container device = serverStorageAdapter.GetDevice(containerId);
            return device != null && device.PvdId != null;
        }

        /// <summary>
        /// Writes the binding of local user, local SID and web access user together with the
        /// activation SID in one update.
        /// </summary>
        private void AddWebAccessActivationBinding(PvdId cvdId, string localUser, string localUserSid, string activationUser, string activationSid)
        {
            var cvdUserBinding = new CvdUserBinding { LocalUser = localUser, LocalUserSid = localUserSid, WebAccessUser = activationUser };
            Storage.RunUpdate(s => CommonStorageOperations.UpdateCvdUserBinding(s, cvdId, cvdUserBinding, activationSid));
        }

        /// <summary>
        /// Answers whether a local user must activate web access. No CVD asks the client to retry,
        /// and a mapped SID needs nothing. An unmapped SID is then processed, which may add a
        /// binding, before checking whether web access is available at all. A failed SID lookup
        /// asks the client to retry.
        /// </summary>
        public void NeedsWebAccessActivation(IServerConnector context, long requestId, string sid)
        {
            logger.TraceFormat("Received NeedsWebAccessActivation: request-id={0}, sid={1}", requestId, sid);

            var noActivation = new WebAccessActivationInfo { NeedsActivation = false };
            // Without CvdAccesses the connection has no CVD yet, so the client is asked to
            // authenticate again.
            if (context.CvdAccesses == null)
            {
                context.Callback.OnWebAccessActivationInfo(requestId, ServerError.RetryAuthenticate, noActivation);
                return;
            }

            // Mapped users never need activation.
            if (IsUserMapped(context.CvdAccesses.Info.PvdId, sid))
            {
                context.Callback.OnWebAccessActivationInfo(requestId, ServerError.Success, noActivation);
                return;
            }

            logger.TraceFormat("SID '{0}' is not yet available in mapping", sid);
            // Runs before the availability check, so a resolvable SID is bound even when web
            // access is off.
            WebAccessActivationInfo activationInfo = ProcessUnmappedLocalSid(context, sid);

            // With web access disabled or blocked, no activation is requested, whatever the lookup
            // found.
            if (WebAccessNotAvailable(context))
            {
                context.Callback.OnWebAccessActivationInfo(requestId, ServerError.Success, noActivation);
                return;
            }

            // Null means the AD lookup failed, so the client should retry.
            if (activationInfo == null)
            {
                context.Callback.OnWebAccessActivationInfo(requestId, ServerError.RetryAuthenticate, noActivation);
                return;
            }

            context.Callback.OnWebAccessActivationInfo(requestId, ServerError.Success, activationInfo);
        }

        /// <summary>
        /// Resolves the SID through AD. A resolved user is bound with that user name as both local
        /// and web access user and the SID as both SIDs, and needs no activation. An unresolved SID
        /// needs activation and carries the configured message. An AD error returns null.
        /// </summary>
        private WebAccessActivationInfo ProcessUnmappedLocalSid(IServerConnector context, string sid)
        {
            var activationInfo = new WebAccessActivationInfo { NeedsActivation = false };
            IAdUserAuthenticator authenticator = environment.ServerCommonEnvironment.AdUserAuthenticator;
            try
            {
                // A null user name means the SID did not resolve; AD errors raise instead.
                string userName = authenticator.ResolveSid(sid);
                if (userName != null)
                {
                    logger.TraceFormat("SID '{0}' is resolved to user '{1}'", sid, userName);
                    // The binding makes IsUserMapped true for this SID on later requests.
                    AddWebAccessActivationBinding(context.CvdAccesses.Info.PvdId, userName, sid, userName, sid);
                }
                else
                {
                    // The message is added only when activation is needed.
                    activationInfo.NeedsActivation = true;
                    activationInfo.CustomizedMessage = GetWebAccessActivationMessage();
                }

                return activationInfo;
            }
            catch (AdUserAuthenticatorError e)
            {
                // Null tells the caller to answer RetryAuthenticate.
                logger.DebugFormat("Failed to authenticate sid", e);
                return null;
            }
        }

        /// <summary>
        /// Returns the configured "webAccessActivationMessage", converted by
        /// StringUtils.ConfigStringToReal, or an empty string when unset or empty.
        /// </summary>
        private static string GetWebAccessActivationMessage()
        {
            string message = ConfigEnvironment.GetConfigString("webAccessActivationMessage", "");
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            return StringUtils.ConfigStringToReal(message);
        }

        /// <summary>
        /// Web access is unavailable when disabled in config (the default) or when the connection
        /// has no CVD, a reference CVD, or a CVD with web access blocked.
        /// </summary>
        private static bool WebAccessNotAvailable(IServerConnector context)
        {
            if (!ConfigEnvironment.GetConfigBool("enableWebAccess", false))
            {
                return true;
            }

            // Reference CVDs are treated the same as blocked ones.
            return context.CvdAccesses == null || context.CvdAccesses.Info.Reference || context.CvdAccesses.Info.BlockWebAccess;
        }

        #endregion

        #region Operations

        /// <summary>
        /// A client waiting for a branch reflector has its recorded reflector cleared so it can be
        /// assigned again.
        /// </summary>
        public void NotifyWaitingForBranchReflector(IServerConnector context, long requestId)
        {
            logger.DebugFormat("Received NotifyWaitingForBranchReflector: containerId={0}", context.DeviceId, requestId);
            ResetBranchReflectorId(context);
        }

        /// <summary>
        /// Only layer updates under the connection's "optimizedForHorizonView" flag go through the
        /// database concurrency gate; every other operation is acknowledged at once. A gated
        /// operation is refused with ThresholdExceeded when the database does not acknowledge it.
        /// </summary>
        public void BeginOperation(IServerConnector context, long requestId, OperationType type)
        {
            bool horizonView = context.ConfigEnvironmentSupplier.ConfigEnvironment.GetConfigBool("optimizedForHorizonView", false);
            logger.DebugFormat("Received BeginOperation: containerId={0}, type={1}, horizonView={2}", context.DeviceId, type, horizonView);

            // The flag comes from the connection's own config environment, so policy-based
            // settings apply.
            if (!horizonView || type != OperationType.LayerUpdate)
            {
                context.Callback.OnBeginOperationComplete(requestId, ServerError.Success);
                return;
            }

            // The database decides whether another concurrent operation is allowed.
            bool acknowledged = Storage.RunUpdate(s => CommonStorageOperations.BeginOperation(s, context.DeviceId));
            if (acknowledged)
            {
                logger.DebugFormat("BeginOperation acknowledged");
                context.Callback.OnBeginOperationComplete(requestId, ServerError.Success);
                return;
            }

            logger.DebugFormat("BeginOperation rejected - reached max concurrency limit");
            context.Callback.OnBeginOperationComplete(requestId, ServerError.ThresholdExceeded);
        }

        /// <summary>
        /// Restarts the process through the callback given at construction, if there is one.
        /// </summary>
        public void TryRestartServer()
        {
            if (restartCall != null)
            {
                restartCall();
            }
        }

        #endregion

        #region Publishing

        /// <summary>
        /// An unpublished server republishes once capacity allows. A published server republishes
        /// only when the publisher asks for it, and then all clients are disconnected first,
        /// without waiting for the disconnects to finish. Failed republishing is only logged.
        /// </summary>
        private void PublishServerIfNeeded()
        {
            // Capacity is checked only when the server is unpublished.
            if (!environment.Publisher.IsPublished)
            {
                if (CanConnectMoreClients())
                {
                    bool republished = environment.Publisher.Republish(this, ServerCommonEnvironment.NetEnvironment);
                    if (!republished)
                    {
                        logger.ErrorFormat("Unable to republish server - new clients won't be able to connect");
                    }
                }
            }
            else if (environment.Publisher.ShouldRepublish())
            {
                // DoNothing means republishing starts without waiting for the disconnects to
                // complete.
                DisconnectAllClients(ActionUtils.DoNothing);
                bool republished = environment.Publisher.Republish(this, ServerCommonEnvironment.NetEnvironment);
                if (!republished)
                {
                    logger.ErrorFormat("Unable to republish server - new clients won't be able to connect");
                }
            }
        }

        /// <summary>
        /// Unpublishes only a published server that can no longer accept clients.
        /// </summary>
        private void UnpublishServerIfNeeded()
        {
            if (environment.Publisher.IsPublished && !CanConnectMoreClients())
            {
                environment.Publisher.Unpublish();
            }
        }

        #endregion

        #region Cancel Downloads

        /// <summary>
        /// Sets the one-shot cancel flag, so the next download preparation also fails, then cancels
        /// the running download requests.
        /// </summary>
        public void CancelClientDownload(ContainerId deviceId)
        {
            logger.InfoFormat("CancelClientDownload request, containerId=[{0}]", deviceId);

            IServerConnector context = connectedClientsTracker.GetConnectedClient(deviceId);
            if (context == null)
            {
                logger.TraceFormat("Can't cancel downloads for client {0} because it wasn't found.", deviceId);
                return;
            }

            // Set before the running downloads are cancelled, so a preparation that follows right
            // after also sees it.
            context.CancelNextDownload = true;
            CancelActiveDownload(context, deviceId);
        }

        /// <summary>
        /// Cancel errors are logged and not rethrown, so cancelling many clients continues past a
        /// failure.
        /// </summary>
        private static void CancelActiveDownload(IServerConnector context, ContainerId device)
        {
            try
            {
                context.CancelDownloadRequests(() => { });
            }
            catch (Exception e)
            {
                logger.Warn("Failed to cancel download for device " + device, e);
            }
        }

        /// <summary>
        /// Cancels caching of the BI on every active branch reflector whose ServerID is this
        /// server; others are left to their own servers.
        /// </summary>
        public void CancelBiCaching(ImageIdentifier biIdentifier)
        {
            IList<Container> branchReflectors = Storage.RunQuery(s => CommonStorageOperations.ListActiveBranchReflectors(s, false));
            foreach (Container branchReflector in branchReflectors)
            {
                // Reflectors without a ServerID are skipped.
                if (branchReflector.ServerID.HasValue && ServerCommonEnvironment.ServerId == branchReflector.ServerID.Value)
                {
                    CancelBiCaching(biIdentifier, branchReflector.ContainerId);
                }
            }
        }

        /// <summary>
        /// Reflectors that are not connected are skipped; cancel errors are logged.
        /// </summary>
        private void CancelBiCaching(ImageIdentifier biIdentifier, ContainerId proxyId)
        {
            logger.InfoFormat("CancelBiCaching request,proxy containerId=[{0}]", proxyId);

            IServerConnector context = connectedClientsTracker.GetConnectedClient(proxyId);
            if (context == null)
            {
                logger.TraceFormat("Can't cancel BI caching for proxy {0} because it wasn't found.", proxyId);
                return;
            }

            try
            {
                context.CancelBiCachingRequests(biIdentifier, () => { });
            }
            catch (Exception e)
            {
                logger.Warn("Failed to cancel BI caching for proxy with id " + proxyId, e);
            }
        }

        /// <summary>
        /// Takes a snapshot of the connected clients under the tracker's exclusive access and
        /// cancels outside it, so cancel callbacks do not run while that access is held.
        /// </summary>
        public void CancelActiveDownloads()
        {
            logger.DebugFormat("CancelActiveDownloads request.");

            // The list is a copy, so clients connecting or leaving during the loop do not affect
            // it.
            IList<IServerConnector> clients = connectedClientsTracker.DoExclusiveOperationOnConnectedClients<IList<IServerConnector>>(GetConnectedClientsList);
            foreach (IServerConnector client in clients)
            {
                CancelActiveDownload(client, client.DeviceId);
            }
        }

        /// <summary>
        /// Copies the connection values into a new list.
        /// </summary>
        private static IList<IServerConnector> GetConnectedClientsList(IDictionary<ContainerId, IServerConnector> connectedClients)
        {
            return connectedClients.Values.ToList();
        }

        /// <summary>
        /// Disconnects every client in a snapshot and calls completionCallback once, after all of
        /// them report completion. With no clients it calls back at once.
        /// </summary>
        public void DisconnectAllClients(Action completionCallback)
        {
            logger.DebugFormat("DisconnectAllClients request.");

            // A snapshot of the ids, taken under exclusive access.
            List<ContainerId> clientIds = connectedClientsTracker.DoExclusiveOperationOnConnectedClients<List<ContainerId>>(GetConnectedClientIds);
            // DisconnectCompletionHandler would never fire for a count of zero, so this case is
            // handled here.
            if (clientIds.Count == 0)
            {
                completionCallback();
                return;
            }

            // Counts completions and calls back when the count reaches the number of clients.
            var completionHandler = new DisconnectCompletionHandler(completionCallback, clientIds.Count);
            foreach (ContainerId clientId in clientIds)
            {
                try
                {
                    DisconnectClient(clientId, TerminationSource.Network, completionHandler.OnDisconnect);
                }
                catch (Exception e)
                {
                    logger.Warn("Failed disconnecting client", e);
                }
            }
        }

        /// <summary>
        /// Copies the keys, so the list stays valid after the exclusive access ends.
        /// </summary>
        private static List<ContainerId> GetConnectedClientIds(IDictionary<ContainerId, IServerConnector> connectedClients)
        {
            return new List<ContainerId>(connectedClients.Keys);
        }

        /// <summary>
        /// Disposes the rate monitor; nothing in this class restarts it.
        /// </summary>
        public void StopNetMonitoring()
        {
            netRateMonitor.Dispose();
        }

        #endregion

        #region Events and Abort

        /// <summary>
        /// Records an event reported by a client, with its CVD when known, timed at server time
        /// plus the client's offset. Offsets are clamped to at most zero, so an event is never
        /// placed in the future. A null event id answers InternalError.
        /// </summary>
        public void ReportEvent(IServerConnector context, long requestId, EventType eventType, EventSeverity eventSeverity, long shortDescription,
                                long longDescription, string exceptionDescription, TimeSpan timeOffset)
        {
            try
            {
                long? cvdId = null;
                if (context.CvdAccesses != null)
                {
                    cvdId = context.CvdAccesses.Info.PvdId.Id;
                }

                // For example, +5s becomes 0, while -30s places the event 30 seconds before the
                // server's current time.
                if (timeOffset > TimeSpan.Zero)
                {
                    timeOffset = TimeSpan.Zero;
                }

                logger.TraceFormat("Reporting event with major code: {0}, minor code: {1}", shortDescription, longDescription);
                // The client's numbers are cast straight to the server's major and minor event
                // codes.
                EventId eventId = EventLogger.ReportEvent(context.DeviceId.Id, cvdId, null, null, eventType, eventSeverity,
                                                          ServerCommonEnvironment.TimeService.UtcNow + timeOffset,
                                                          (ServerEventMajorCode)shortDescription, (ServerEventMinorCode)longDescription,
                                                          exceptionDescription);
                // A null id means the event was not recorded.
                if (eventId != null)
                {
                    context.Callback.OnEventReported(requestId, ServerError.Success);
                }
                else
                {
                    context.Callback.OnEventReported(requestId, new ServerError(ServerError.Code.InternalError));
                }
            }
            catch (RemoteStorageException e)
            {
                HandleReportEventException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                HandleReportEventException(context, requestId, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Logs and answers the event report with the given status.
        /// </summary>
        private static void HandleReportEventException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to report event for id {0}, request-id={1}", context.DeviceId, requestId), e);
            context.Callback.OnEventReported(requestId, status);
        }

        /// <summary>
        /// Dispatches the abort to the handler for its type and returns that handler's status.
        /// Unknown types answer InternalError; remote storage failures and other exceptions get
        /// their own statuses.
        /// </summary>
        public void AbortDownload(IServerConnector context, long requestId, AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr)
        {
            try
            {
                ServerError result;
                AbortDownloadHandler handler;
                // The handler receives the device, its CVD info and the client's image info and
                // message.
                if (abortHandlers.TryGetValue(abortDownloadType, out handler))
                {
                    result = handler.AbortDownload(environment, CvdUtils, messageStr, context.DeviceId, context.CvdAccesses.Info, imageInfo);
                }
                else
                {
                    // Types without a registered handler are logged and answered with
                    // InternalError.
                    logger.ErrorFormat("AbortDownloadHandler try to Abort with undefined type {0}", abortDownloadType);
                    result = ServerError.InternalError;
                }

                context.Callback.OnAbortDownload(requestId, result);
            }
            catch (RemoteStorageException e)
            {
                logger.Error(String.Format("Failed to AbortDownloadHandler with abortDownloadType {0}, ImageVersion {1}, messageStr {2}, because remote storage is not available",
                                           abortDownloadType, imageInfo, messageStr), e);
                context.Callback.OnAbortDownload(requestId, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Failed to AbortDownloadHandler with abortDownloadType {0}, ImageVersion {1}, messageStr {2}",
                                           abortDownloadType, imageInfo, messageStr), e);
                context.Callback.OnAbortDownload(requestId, ServerError.InternalError);
            }
        }

        #endregion

        #region Branch Reflectors

        /// <summary>
        /// Lists all active branch reflectors and has the selection algorithm order them using the
        /// client's agent info and its previous reflector. The no-fallback flag is returned so the
        /// client knows whether it may fall back to the server.
        /// </summary>
        public void GetActiveReflectorsSoftwareEmulation(IServerConnector context, long requestId)
        {
            logger.DebugFormat("GetActiveReflectors request from client: {0}", context);

            // The same flag decides which reflectors are listed and is returned to the client.
            bool noFallback = ConfigEnvironment.GetConfigBool("branchPeersNoFallbackToServer", false);
            IList<Container> branchReflectors = Storage.RunQuery(session => CommonStorageOperations.ListActiveBranchReflectors(session, noFallback));

            AgentInformation previousProxy = null;
            AgentInformation clientInfo = null;
            // Reads the client and its previous reflector inside an update session; both stay null
            // for an unknown device.
            Storage.RunUpdate(session =>
            {
                Container client = CommonStorageOperations.GetContainer(session, context.DeviceId);
                if (client != null)
                {
                    clientInfo = client.AgentInfo;
                    Container branchReflector = client.BranchReflector;
                    if (branchReflector != null)
                    {
                        previousProxy = branchReflector.AgentInfo;
                    }
                }
            });

            // A null previous proxy means the client had no reflector before.
            var selectionAlgorithm = new BranchReflectorSelectionAlgorithm(clientInfo, previousProxy);
            IEnumerable<AgentInformation> sortedReflectors = selectionAlgorithm.SortBranchReflectors(branchReflectors.Select(container => container.AgentInfo));
            context.Callback.OnReflectorsAvailable(requestId, ServerError.Success, sortedReflectors.ToArray(), noFallback);
        }

        /// <summary>
        /// The database picks the matching reflectors for the device, optionally by AD site; they
        /// are returned in that order.
        /// </summary>
        public void GetActiveReflectors(IServerConnector context, long requestId)
        {
            logger.DebugFormat("GetActiveReflectors request from client: {0}", context);

            bool includeSites = ConfigEnvironment.GetConfigBool("branchPeersIncludeAdSite", true);
            bool noFallback = ConfigEnvironment.GetConfigBool("branchPeersNoFallbackToServer", false);
            // "branchPeersIncludeAdSite" defaults to true, so AD site matching is on unless
            // configured off.
            IEnumerable<Container> branchReflectors = Storage.RunQuery(session => CommonStorageOperations.GetMatchingBranchReflectors(session, context.DeviceId, includeSites, noFallback));

            AgentInformation[] reflectorInfos = branchReflectors.Select(container => container.AgentInfo).ToArray();
            context.Callback.OnReflectorsAvailable(requestId, ServerError.Success, reflectorInfos, noFallback);
        }

        #endregion

        #region Installer

        /// <summary>
        /// Records the upgrading device's ids on the connection, then starts sending the installer
        /// bundle with block diff disabled. A start failure answers Failure and rethrows.
        /// </summary>
        public void DownloadInstaller(IUpgradeServerConnector context, long requestId, NamedValue[] values)
        {
            // Runs before the transfer, so the device is marked PendingUpgrade even if sending
            // then fails.
            SetDeviceProperties(values, context);
            logger.InfoFormat("DownloadInstaller request");

            try
            {
                byte[] installer = environment.DesktopInstaller;
                // Block diff is disabled, so the installer is sent as a whole.
                IOptimizationOptions optimizationOptions = new OptimizationOptions { EnableBlockDiff = false };
                var objectSupplier = new SingleObjectSupplier(installer, "Ralsalia.Desktop.Install.Bundle.exe", optimizationOptions, null, status => { },
                                                              ServerCommonEnvironment.NetEnvironment.ChunkHashEnumeratorCache);
                // Only the first block is sent here; the rest follow as the client asks.
                var dataTransferer = new DataTransferer(objectSupplier, blockSize, new ServerToUpgradeClientXmit(context.Callback, requestId));
                dataTransferer.BeginTransferNextBlock();
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Failed to start transfer installer {0}", e));
                context.Callback.XmitComplete(requestId, UpgradeError.Failure);
                // Rethrown after the Failure reply, so the caller also sees the error.
                throw;
            }
        }

        /// <summary>
        /// Events from installer connections are recorded only when SetDeviceProperties found a
        /// container; otherwise the reply is Failure. Exceptions answer Failure and are rethrown.
        /// </summary>
        public void ReportInstallerEvent(IUpgradeServerConnector context, long requestId, EventType eventType, EventSeverity eventSeverity,
                                         long shortDescription, long longDescription, string exceptionDescription)
        {
            try
            {
                EventId eventId = null;
                // A null ContainerId means no container matched the ids sent with the installer
                // request.
                if (context.ContainerId != null)
                {
                    eventId = EventLogger.ReportEvent(context.ContainerId.Id, null, null, null, eventType, eventSeverity,
                                                      ServerCommonEnvironment.TimeService.UtcNow,
                                                      (ServerEventMajorCode)shortDescription, (ServerEventMinorCode)longDescription,
                                                      exceptionDescription);
                }
                else
                {
                    logger.InfoFormat("Failed to report installer event for <unknown> container-id, request-id={0}", requestId);
                }

                // Success only when an event id was returned.
                context.Callback.OnEventReported(requestId, eventId != null ? UpgradeError.Success : UpgradeError.Failure);
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Failed to report installer event for container-id={0}, request-id={1}, bios={2}, hwId={3}",
                                           context.ContainerId, requestId, context.Bios, context.HardwareId), e);
                context.Callback.OnEventReported(requestId, UpgradeError.Failure);
                throw;
            }
        }

        /// <summary>
        /// Copies the "HardwareId", "BIOS" and "UniqueId" values, null when absent, onto the
        /// connection. It then looks the container up by those ids and, when found, sets its
        /// ContainerId and marks the container PendingUpgrade in the same update.
        /// </summary>
        private void SetDeviceProperties(IList<NamedValue> values, IUpgradeServerConnector connector)
        {
            // Each name is looked up separately, so a missing one leaves just that property null.
            NamedValue hardwareId = NamedValue.GetNamedValue(values, "HardwareId");
            connector.HardwareId = hardwareId != null ? hardwareId.Value : null;
            NamedValue bios = NamedValue.GetNamedValue(values, "BIOS");
            connector.Bios = bios != null ? bios.Value : null;
            NamedValue uniqueId = NamedValue.GetNamedValue(values, "UniqueId");
            connector.UniqueId = uniqueId != null ? uniqueId.Value : null;

            Storage.RunUpdate(session =>
            {
                // The lookup passes null as its last criterion.
                Container container = CommonStorageOperations.GetContainer(session, connector.UniqueId, connector.HardwareId, connector.Bios, null);
                if (container != null)
                {
                    connector.ContainerId = container.ContainerId;
                    logger.DebugFormat("DownloadInstaller containerId {0}", connector.ContainerId);
                    // verifyingDownload keeps its default value, since only state is set.
                    var status = new DesktopServiceStatus { state = DesktopState.PendingUpgrade };
                    container.Status = new ContainerServiceStatus(status.state, status.verifyingDownload);
                    return;
                }

                logger.InfoFormat("Failed to get device-id by uuid={0} and bios={1}", connector.HardwareId, connector.Bios);
            });
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Marks a device as disconnected in the database, unless it is assigned to a different server.
        /// </summary>
        /// <param name="containerId">token of the container requesting disconnect</param>
        /// <param name="keepTrack">whether the device keeps its server assignment</param>
        private void SetClientAsDisconnected(ContainerId containerId, bool keepTrack)
        {
            // A device missing from the database only produces a warning.
            var device = serverStorageAdapter.GetDevice(containerId);
            if (device == null)
            {
                logger.WarnFormat("Failed setting device [{0}] status as disconnected.", containerId);
                return;
            }
            // A device owned by another server is left untouched, so this server does not
            // overwrite that server's state.
            if (device.ServerID != null && (device.ServerID != ServerCommonEnvironment.ServerId))
            {
                logger.DebugFormat(
                    "Failed setting device [{0}] status as disconnected. Device is assigned to different server " +
                    "ServerID={1}, DeviceServerId={2}.", containerId, ServerCommonEnvironment.ServerId, device.ServerID);
                return;
            }

            // Only update the field (with an SQL update) if everything else is fine.
            device = serverStorageAdapter.UpdateContainerState(containerId, ContainerState.Disconnected, keepTrack ? device.ServerID : null);
            // A null result means the state update did not happen, and the related cleanup below
            // is skipped.
            if (device != null)
            {
                logger.DebugFormat("Set device [{0}] status as disconnected.", containerId);

                // If enabled, the container is currently a BR and pushing data to clients.
                Storage.RunUpdate(session =>
                {
                    CommonStorageOperations.SetContainerExternal(session, containerId, false);
                    CommonStorageOperations.UpdateContainerRateOnDisconnect(session, device.ContainerId);
                    CommonStorageOperations.ResetBranchReflectorId(session, containerId);
                    
                    // A disconnecting branch reflector has its reference cleared for the
                    // containers pointing at it, through ResetBranchReflectorReference.
                    if (device.Proxy)
                    {
                        CommonStorageOperations.ResetBranchReflectorReference(session, new List<ContainerId>() { containerId });
                    }
                });
            }
        }

        #region Encrypt & Decrypt Password

        /// <summary>
        /// Returns the Base64 text of the SHA-256 digest of the passcode's ASCII bytes; this digest
        /// is what RegisterGateway stores.
        /// </summary>
        private String encryptionPasscode(String passcode)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            SHA256Managed encSha256 = new SHA256Managed();
            byte[] bufferCopy = encSha256.ComputeHash(enc.GetBytes(passcode));
            return System.Convert.ToBase64String(bufferCopy);
        }
        #endregion

        #region Register Gateway
        
        /// <summary>
        /// Registers a gateway once per guid; a known guid answers GatewayDuplicateRegistration.
        /// The node is saved with the hashed passcode, and in the same update the logon message is
        /// read: null when the customize setting is missing or "off", otherwise the configured
        /// message. A success event is reported, and the reply carries the message.
        /// </summary>
        public void RegisterGateway(IServerConnector context, string addr, int configPort, string passcode, string guid)
        {
            GatewayServerNode node = Storage.RunQuery(s => CommonStorageOperations.GetGatewayWithGuid(s, guid));

            // Duplicate detection is by guid only; address and port are not compared.
            if (node != null)
            {
                context.Callback.OnGatewayRegistrationComplete(ServerError.GatewayDuplicateRegistration, null);
                return;
            }

            // The stored node keeps the address, config port, guid and the SHA-256 digest of the
            // passcode.
            node = new GatewayServerNode();
            node.Server = addr;
            node.ConfigPort = configPort;
            // Only the digest is stored, not the passcode.
            node.Passcode = encryptionPasscode(passcode);
            node.Guid = guid;
            String logOnMessage = null;
            // Registration and the message lookup share one update session.
            Storage.RunUpdate(s =>
            {
                CommonStorageOperations.RegistGatewayServer(s, node);
                try
                {
                    String enableGatewayCustomizeLogonMessage = CommonStorageOperations.GetServerConfigParam(s, "enableGatewayCustomizeLogonMessage").Value;
                    // Any exception while reading either setting is swallowed, leaving the message
                    // null.
                    if (enableGatewayCustomizeLogonMessage == null || enableGatewayCustomizeLogonMessage == "off")
                    {
                        logOnMessage = null;
                    }
                    else
                    {
                        logOnMessage = CommonStorageOperations.GetServerConfigParam(s, "gatewayAuthenticationMessage").Value;
                    }
                }
                catch (Exception)
                {
                }
            });
            // The port is converted to text with the current culture's default formatting.
            EventLogger.ReportAndLogEvent(EventSeverity.Warning, ServerEventMajorCode.GATEWAY_NORMAL_OPERATION,
                ServerEventMinorCode.NEW_GATEWAY_REGISTERED, node.Server, node.ConfigPort.ToString());
            context.Callback.OnGatewayRegistrationComplete(ServerError.Success, logOnMessage);
        }

        #endregion
        #region Supports throttling probe

       /// <summary>
       /// Only logs the probe result; nothing is stored.
       /// </summary>
       public void SendProbeResultAsync(double RTT, double bandwidth)
        {
            logger.InfoFormat("Probe Results: RTT: {0}, BandWidth: {1}", RTT, bandwidth);
        }

        /// <summary>
        /// Asks a connected client for its probe measures; the context is used without a null
        /// check.
        /// </summary>
        public void GetProbeResultAsync(ContainerId containerId)
        {
            IServerConnector context = connectedClientsTracker.GetConnectedClient(containerId);
            context.Callback.GetProbMeasuresFromClient();
        }        

        #endregion

        #region Upload preparation phase
        #region Static functions

        /// <summary>
        /// Builds the data handler that receives the client's upload manifest. The CVD volume's
        /// dedup file system is mounted with false as the second argument, and the handler finishes
        /// through PrepareUploadCompletion. It is static and public so code holding a ServerCore
        /// can build the handler.
        /// </summary>
        public static IDataHandler PrepareUploadHandler(ServerCore server, IServerConnector context, UploadRequest uploadRequest, Signature manifestId, int blockSize, IStoppableQueueStatus stoppableQueueStatus)
        {
            // The same mount arguments as the resume path in ManifestExistAndIsTheSame.
            IFileSystem fileSystem = server.environment.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume, false);
            PrepareUploadCompletion completion = new PrepareUploadCompletion(server, context, uploadRequest, manifestId, fileSystem, blockSize, stoppableQueueStatus, server.Environment.ServerCommonEnvironment.MetaDataCache);
            return DataHandlerUtils.PrepareUploadDataHandler(server.Environment, context, completion.OnComplete);
        }
        #endregion

        /// <summary>
        /// Creates the upload request, stores it on the connection, and counts it as an active
        /// upload. Callers that refuse afterwards must clear it with ClearRequestState.
        /// </summary>
        private UploadRequest SetUploadState(IServerConnector context, long requestId, EndPointImageInfo endPointImgInfo, bool isCommittingUpload)
        {
            var request = new UploadRequest(requestId, environment, context.ConfigEnvironmentSupplier.ConfigEnvironment, context.CvdAccesses.Info,
                                            endPointImgInfo, isCommittingUpload, uploadThrotlleManager);
            context.SetRequestState(requestId, request);
            // The count is raised here; the sparse metric is then updated with the new total.
            statMgr.Increment(Ralsalia.Common.Stat.CounterNames.NumActiveUploads);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricType.ServerActiveUploads, statMgr.Get(Ralsalia.Common.Stat.CounterNames.NumActiveUploads));
            return request;
        }

        #endregion

        #region Download preparation phase.

        #region Static functions

        /// <summary>
        /// Clears the temp download data for the device on its CVD volume, with a flag for
        /// file-level restore.
        /// </summary>
        private void ClearDownloadTemp(IServerConnector context, bool isFileLevelRestore)
        {
            logger.TraceFormat("Clearing temp download area for: {0}", context);
            StaticUtils.ClearDownloadTempDataStructures(environment.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume), context.DeviceId, isFileLevelRestore);
        }
        #endregion
        
        #endregion



        #endregion
        #region Flow Execution Functions
        #region Get Config/Refresh Config Functions Functions

        /// <summary>
        /// Copies a fixed list of compression, block-diff, branch reflector and network-throttling
        /// keys into the result, each only if available. Later policy entries may overwrite them.
        /// </summary>
        private static void AddCentralizedConfigEntries(IDictionary<string, string> source, IDictionary<string, string> result)
        {
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "useLzCompression", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "useClientChunkStoreCache", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "useLocalStore", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netBlockSize", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "fileSizeForBlockDiff", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "minDiffFileSize", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "branchPeersProximityMs", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "branchPeersIncludeAdSite", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "branchPeersNoFallbackToServer", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "branchReflectorsUseLocalFiles", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingEnabled", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingProbePeriod", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingBaseProbePeriod", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingMinLatencySpike", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingMaxLatencySpike", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingLanRtt", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingLanBandwidth", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingIncreaseRate", result);
            ServerCoreUtils.AddConfigEntryIfAvailable(source, "netThrottlingDecreaseRate", result);
        }

        /// <summary>
        /// Adds branch reflector and policy settings for authenticated devices. Any non-fatal
        /// failure is logged, so the client still gets the centralized configuration.
        /// </summary>
        private void AddDeviceSpecificSettings(IServerConnector context, IDictionary<string, string> result)
        {
            try
            {
                // Unauthenticated connections get only the centralized entries.
                if (context.DeviceId != null)
                {
                    var device = serverStorageAdapter.GetDevice(context.DeviceId);
                    AddDeviceBrConfig(device, result);
                    AddDevicePolicyConfig(context, device, result);
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e)) {
                    throw;
                }
                logger.Warn("Error getting device-specific configuration for " + context.DeviceId + ", Branch Reflector and policy-based configuration won't be effective", e);
            }
        }

        /// <summary>
        /// Writes the branch reflector settings. Booleans become "True" or "False". The drive is
        /// always written, even when null, while the connection limit and cache size are written
        /// only when set.
        /// </summary>
        private static void AddDeviceBrConfig(Container device, IDictionary<string, string> result)
        {
            // Invariant culture keeps the text the same whatever the server's locale.
            result["enableBranchReflector"] = device.Proxy.ToString(CultureInfo.InvariantCulture);
            result["pauseBranchReflector"] = device.ProxyPause.ToString(CultureInfo.InvariantCulture);
            result["branchReflectorCacheDrive"] = device.BranchReflectorCacheDrive;
            // Nullable settings are skipped when unset, so the client keeps its own defaults.
            if (device.MaxConnections != null)
            {
                result["branchReflectorConnectionLimit"] =
                    ((int)device.MaxConnections).ToString(CultureInfo.InvariantCulture);
            }
            if (device.BranchReflectorCacheSize != null)
            {
                result["branchReflectorCacheSize"] =
                    ((int)device.BranchReflectorCacheSize).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Builds a standalone config environment from the given entries and reloads the
        /// connection's configuration from it.
        /// </summary>
        private void RefreshContextConfig(IDictionary<string, string> configEntryMap, IServerConnector context)
        {
            IConfigEnvironmentProvider configEnvironment = new StandaloneConfigEnvironmentProvider();
            ServerCommonEnvironment.ServerCvdUtils.AddContextConfigsToEnvironment(configEntryMap, configEnvironment);
            context.ReloadConfig(configEnvironment);
        }

        /// <summary>
        /// Devices without a CVD have no policy and are skipped. Otherwise the CVD's policy is
        /// parsed, and its configuration entries override keys in the result and also reload the
        /// connection's configuration.
        /// </summary>
        private void AddDevicePolicyConfig(IServerConnector context, Container device, IDictionary<string, string> result)
        {
            // Without a CVD there is no policy to apply.
            if (device.PvdId == null)
            {
                return;
            }

            // The policy is found through the CVD's PolicyID.
            Pvd pvd = serverStorageAdapter.GetCvd(device.PvdId);
            Policy policy = serverStorageAdapter.GetPolicy(new PolicyIdentifier() { Guid = pvd.PolicyID });
            var desktopPolicy = ServerCommonEnvironment.ServerCvdUtils.ParseDesktopPolicy(policy);

            if (desktopPolicy.Configuration != null && desktopPolicy.Configuration.Config != null)
            {
                logger.DebugFormat("Policy-based configuration available - {0} config entries", desktopPolicy.Configuration.Config.Length);

                var policyConfigEntryMap = ConfigUtils.ToConfigEntryMap(desktopPolicy.Configuration.Config);
                // Overriding the reply happens before reloading the context, so both carry the
                // same values.
                OverrideCentralizedConfigEntries(policyConfigEntryMap, result);
                RefreshContextConfig(policyConfigEntryMap, context);
            }
        }
        /// <summary>
        /// Every key from the policy map replaces or adds the same key in the result; a null map
        /// changes nothing.
        /// </summary>
        private void OverrideCentralizedConfigEntries(IDictionary<string, string> configEntryMap, IDictionary<string, string> result)
        {
            if (configEntryMap != null)
            {
                foreach (string key in configEntryMap.Keys)
                {
                    result[key] = configEntryMap[key];
                }
            }
        }

        #endregion
        #region Throtlling Functions

        /// <summary> Aquire needed throtlling handle, or return null if throotling is required. </summary>
        private ThrottleRequestHandle UploadThrottleHandler(IServerConnector context, long numOfFiles)
        {
            // Reference CVDs count as day zero and are handled below.
            bool isDayZero = context.CvdAccesses.Info.Reference;

            //Upload from day zero is basically connecting a new desktop, therefore a new throttling handle.
            ThrottleRequestHandle handle = uploadThrotlleManager.AcquireHandle(isDayZero ? 0 : numOfFiles);

            // A rejected handle means the upload limit is reached; the caller treats null as
            // throttled.
            if (handle.IsRejected)
            {
                uint maxConcurrentUploadClient = ConfigEnvironment.GetConfigNumericUint("maxConcurrentUploadClients", 1u);
                logger.InfoFormat("CVD: {0} Reject day zero files {1} already have {2} clients maxConcurrentUploadClients is {3} so reject it",
                context.CvdAccesses.Info.PvdId.Id,
                numOfFiles,
                handle.CurrentCredits,
                maxConcurrentUploadClient
                );

                return null;
            }

            // A handle that is not done yet is counted as a throttled upload.
            if (!handle.IsDone)
            {
                statMgr.Increment(Ralsalia.Common.Stat.CounterNames.ThrottlingCounterUploadSent);
            }

            return handle;
        }

        /// <summary>
        /// Decides whether a BI download may start and how much it costs. Test BIs (a pending BI
        /// rule set with a valid id) take 0 files and weight 0. Others take numOfFiles at weight 1,
        /// or 5 when compression is on. A rejection returns null.
        /// </summary>
        private ThrottleRequestHandle AquireBiThrottleHandle(IServerConnector context, long numOfFiles)
        {
            //Only BI downloads reaches this function, therefore BI-id isn't spesific.
            Pvd pvd = serverStorageAdapter.GetCvd(context.DeviceId);
            // A test BI is marked by a pending BI rules id that is not the invalid id.
            bool isTestBi = pvd.PendingBiRulesId != null && pvd.PendingBiRulesId.Id != BIRulesId.InvalidId.Id;

            // Test BIs do not use up file credits.
            long allocationSize = isTestBi ? 0 : numOfFiles;

            // Weight 0 for a test BI, otherwise 1 or 5 from CalculateWeight.
            int weight = CalculateWeight(context, isTestBi);

            // For example, a normal 500-file BI with compression on requests 500 files at weight
            // 5.
            ThrottleRequestHandle downloadBiRequestHandle = biThrotlleManager.AcquireHandle(allocationSize, weight);
            if (downloadBiRequestHandle.IsRejected)
            {
                logger.InfoFormat("Reject layer download due to concurrency limit, current credits: {0}, max credits: {1}", downloadBiRequestHandle.CurrentCredits, downloadBiRequestHandle.MaxCredits);
                return null;
            }

            if (!downloadBiRequestHandle.IsDone)
            {
                statMgr.Increment(Ralsalia.Common.Stat.CounterNames.ThrottlingCounterDownloadSent);
            }

            return downloadBiRequestHandle;
        }

        /// <summary>
        /// Test BIs weigh 0. Otherwise the weight is 1, multiplied by 5 when the connection has LZ
        /// compression on.
        /// </summary>
        private int CalculateWeight(IServerConnector context, bool isTestBi)
        {
            if(isTestBi)
            {
                return 0;
            }

            int weight = 1;
            if (CompressionEnabled(context))
            {
                // Compressed downloads carry five times the weight of uncompressed ones.
                weight *= 5;
            }

            return weight;
        }

        /// <summary>
        /// "useLzCompression" defaults to true in the connection's config.
        /// </summary>
        private static bool CompressionEnabled(IServerConnector context)
        {
            return context.ConfigEnvironmentSupplier.ConfigEnvironment.GetConfigBool("useLzCompression", true);
        }

        /// <summary>
        /// Undoes AquireBiThrottleHandle. It tolerates null, so catch paths can call it whether or
        /// not a handle was taken, and returns the handle to the manager.
        /// </summary>
        private void ReleaseDownloadBiThrottleHandler(ThrottleRequestHandle handle)
        {
            if (handle == null)
            {
                return;
            }

            // Only half done handles will decrement the count.
            if (!handle.IsDone)
            {
                statMgr.Decrement(Ralsalia.Common.Stat.CounterNames.ThrottlingCounterDownloadSent);
            }

            // Returned in every case, done or not.
            biThrotlleManager.ReleaseHandle(handle);
        }

        #endregion
        #region SetCvd Helpers

        /// <summary>
        /// Clears any pending commit on the CVD, then builds a handler that writes the received
        /// object into the CVD temp area, overwriting any existing file, and reports through
        /// SetCvdObjectCompletion.
        /// </summary>
        private IDataHandler PrepareSetCvdObjectHandler(IServerConnector context, long requestId, string objectName)
        {
            var completion = new SetCvdObjectCompletion(context, requestId, objectName);
            
            // Cleared before anything is received, so a commit pending on the CVD is dropped.
            CvdUtils.ClearPendingCommit(context.CvdAccesses.Info);

            IFileSystem tempFileSystem = context.CvdAccesses.MachineFileSystem.GetTempFileSystem();

            // The file is created only when the first stream opens.
            IStreamManager manager = new SelfOpeningMetaStreamManager(
                                        () => tempFileSystem.CreateFile(FileProperties.DiskOnly(StaticUtils.ConstructCvdObjectPath(objectName)), FileStreamFlags.Overwrite),
                                        completion.OnComplete, environment.ChunkStoreCache);

            return new DataHandler(manager, environment.CreateExecutionController(), true);
        }

        /// <summary>
        /// Holds what is needed to answer the client when a SetCvdObject transfer ends.
        /// </summary>
        private sealed class SetCvdObjectCompletion
        {
            private readonly IServerConnector context;
            private readonly long requestId;
            private readonly string objectName;

            public SetCvdObjectCompletion(IServerConnector context, long requestId, string objectName)
            {
                this.context = context;
                this.requestId = requestId;
                this.objectName = objectName;
            }

            /// <summary>
            /// A failure replies at once and keeps the request state. Success clears the request
            /// first and replies from the clear's callback, so the client hears back only after
            /// cleanup.
            /// </summary>
            public void OnComplete(ServerError status)
            {
                // Failure keeps the request state; only the success path below clears it.
                if(status.IsSuccess == false)
                {
                    logger.DebugFormat("Failed setting CvdObject ({0}), status={1}, request-id={2}", objectName, status, requestId);
                    context.Callback.OnSetCvdObjectComplete(requestId, status);
                }
                else
                {
                    logger.DebugFormat("Finished setting CvdObject ({0}), status={1}, request-id={2}", objectName, status, requestId);
                    // The reply waits until the state has been cleared.
                    context.ClearRequestState(requestId, () => context.Callback.OnSetCvdObjectComplete(requestId, status));
                }
            }
        }

        /// <summary>
        /// Counts disconnect completions and calls back once when the expected number has arrived.
        /// Interlocked makes concurrent callbacks safe to count.
        /// </summary>
        private sealed class DisconnectCompletionHandler
        {
            private readonly Action completionCallback;
            private readonly int countToDisconnect;
            private int doneCount;

            public DisconnectCompletionHandler(Action completionCallback, int countToDisconnect)
            {
                this.completionCallback = completionCallback;
                this.countToDisconnect = countToDisconnect;
            }

            public void OnDisconnect()
            {
                // Exactly one caller sees the count equal the target, so the callback runs once.
                // For example, with 3 clients, the third completion calls it.
                if (Interlocked.Increment(ref doneCount) == countToDisconnect)
                {
                    completionCallback();
                }
            }
        }

        #endregion


        /// <summary>
        /// Mounts the CVD's volume as a dedup file system and dedup index, then has the
        /// environment's creator build the accessor from them.
        /// </summary>
        private ICvdAccessor CreateCvdAccessor(Pvd pvd)
        {
            Volume volume = serverStorageAdapter.GetCvdVolume(pvd);

            IFileSystem fileSystem = environment.VolumeMounter.MountDedupFileSystem(volume);
            IDedupIndex dedupIndex = environment.VolumeMounter.MountDedupIndex(volume);
            return ServerCommonEnvironment.CvdAccessorCreator.CreateCvdAccessor(pvd, volume, fileSystem, dedupIndex);
        }

        #region BI Translation
        /// <summary>
        /// Files should be transferred as read-only from image file system.
        /// </summary>
        public MountedFileSystem MountBiFileSystem(Volume volume, ImageIdentifier biIdentifier)
        {
            // The BI's path is the same on the CVD volume and on the repository volume.
            string relativeBiImagePath = StaticUtils.ConstructBiVersionPath(biIdentifier);
            // Check if the BI is exist on CVD volume
            IFileSystem fileSystem = environment.VolumeMounter.MountDedupFileSystem(volume);
            // A copy of the BI on the CVD's own volume is preferred.
            if (fileSystem.Exists(FileProperties.DiskOnly(relativeBiImagePath)))
            {
                return new MountedFileSystem(fileSystem, relativeBiImagePath);
            }

            // if its a system is not exist on the CVD get it´s location from repository.
            IBiLocator translator = ServerCommonEnvironment.GetBiLocator();
            // Otherwise the BI locator gives the repository volume holding it.
            Volume biVolume = translator.GetBiLocation(biIdentifier);
            IFileSystem repositoryfileSystem = environment.VolumeMounter.MountDedupFileSystem(biVolume);

            return new MountedFileSystem(repositoryfileSystem, relativeBiImagePath);
        }
        #endregion

        #region RemoveClient functions

        /// <summary>
        /// Removes this exact connection object, so a newer connection of the same device is not
        /// removed by mistake.
        /// </summary>
        private void RemoveClient(IServerConnector context)
        {
            connectedClientsTracker.RemoveByReference(context, RemoveClientAction);
        }

        /// <summary>
        /// The removed flag is not used; the device is marked disconnected either way.
        /// </summary>
        private void RemoveClientAction(ContainerId deviceId, bool removed)
        {
            DisconnectDevice(deviceId, false);
        }

        /// <summary>
        /// Marks the device disconnected, keeping or clearing its server assignment, then
        /// republishes if a slot was freed.
        /// </summary>
        private void DisconnectDevice(ContainerId deviceId, bool keepTrack)
        {
            SetClientAsDisconnected(deviceId, keepTrack);

            //Update server to accept incoming connections if capacity was freed.
            PublishServerIfNeeded();
        }
        #endregion
        #region Stat Functions
        /// <summary>
        /// Resets the client upload counters.
        /// </summary>
        /// <param name="context">The client context.</param>
        private static void ResetUploadStats(IServerConnector context)
        {
            // Counters are reset per device, using the container id as the counter context.
            long containerId = context.DeviceId.Id;
            statMgr.ResetByContext(Ralsalia.Common.Stat.CounterNames.TransportCompressedBytesReceived, containerId);
            statMgr.ResetByContext(Ralsalia.Common.Stat.CounterNames.TransportUncompressedBytesReceived, containerId);
        }

        /// <summary>
        /// Sets client download counters to zero.
        /// </summary>
        /// <param name="context">The client context.</param>
        private static void ResetDownloadStats(IServerConnector context)
        {
            // Same per-device reset for the sent-byte counters.
            long containerId = context.DeviceId.Id;
            statMgr.ResetByContext(Ralsalia.Common.Stat.CounterNames.TransportCompressedBytesSent, containerId);
            statMgr.ResetByContext(Ralsalia.Common.Stat.CounterNames.TransportUncompressedBytesSent, containerId);
        }
        #endregion

        /// <summary>
        /// Each connection has one upload slot. A running upload is terminated before the new one
        /// takes the slot, and the callback runs only after that.
        /// </summary>
        private static void InitUploadState(IServerConnector context, long requestId, AbortCompletedCallback callback)
        {
            // When an upload is running, setup is deferred to the termination callback.
            if (context.UploadRequestId != null)
            {
                context.TerminateConcurrentRequests(context.UploadRequestId.Value, () => InitUploadStateInternal(context, requestId, callback));
                return;
            }

            InitUploadStateInternal(context, requestId, callback);
        }

        /// <summary>
        /// Takes the slot, resets the upload byte counters, then runs the preparation.
        /// </summary>
        private static void InitUploadStateInternal(IServerConnector context, long requestId, AbortCompletedCallback callback)
        {
            context.UploadRequestId = requestId;
            ResetUploadStats(context);
            callback();
        }

        /// <summary>
        /// Same slot handling for regular downloads.
        /// </summary>
        private static void InitDownloadState(IServerConnector context, long requestId, AbortCompletedCallback callback)
        {
            if (context.DownloadRequestId != null)
            {
                context.TerminateConcurrentRequests(context.DownloadRequestId.Value, () => InitDownloadStateInternal(context, requestId, callback));
                return;
            }

            InitDownloadStateInternal(context, requestId, callback);
        }

        private static void InitDownloadStateInternal(IServerConnector context, long requestId, AbortCompletedCallback callback)
        {
            context.DownloadRequestId = requestId;
            ResetDownloadStats(context);
            callback();
        }

        /// <summary>
        /// Same slot handling for file-level restore, which resets the download counters like a
        /// regular download.
        /// </summary>
        private static void InitFlrState(IServerConnector context, long requestId, AbortCompletedCallback callback)
        {
            if (context.FlrRequestId != null)
            {
                context.TerminateConcurrentRequests(context.FlrRequestId.Value, () => InitFlrStateInternal(context, requestId, callback));
                return;
            }

            InitFlrStateInternal(context, requestId, callback);
        }

        private static void InitFlrStateInternal(IServerConnector context, long requestId, AbortCompletedCallback callback)
        {
            context.FlrRequestId = requestId;
            ResetDownloadStats(context);
            callback();
        }
        #endregion

        #region Prepare Upload/Download/Minset/Manifest/ExchageMetaFileTransfer Functions
        /// <summary>
        /// Streams a manifest as a single object. The request is stored before the transfer begins,
        /// so the client's streaming calls find it. Setup failures clear the request and answer
        /// with a status, without rethrowing.
        /// </summary>
        private void StartManifestDownload(IServerConnector context, long requestId, IFileOpener fileSystem, string manifestPath)
        {
            try
            {
                // Clears the request when the transfer completes.
                var requestCleaner = new RequestCleaner(context, requestId, manifestPath);

                OptimizationOptions optimizationOptions = new OptimizationOptions(context.ConfigEnvironmentSupplier);
                var objectSupplier = new SingleObjectSupplier(fileSystem, manifestPath, manifestPath, optimizationOptions, null, requestCleaner.OnComplete, ServerCommonEnvironment.NetEnvironment.ChunkHashEnumeratorCache);

                // Stored before the first block is sent.
                context.SetRequestState(requestId, new SingleObjectRequest(DataHandlerUtils.CreateDataHandler(environment, objectSupplier), requestId));

                // Only the first block is sent here; later blocks follow as the client asks.
                var dataTransferer = new DataTransferer(objectSupplier, blockSize, new ServerToClientXmit(context.Callback, requestId));
                dataTransferer.BeginTransferNextBlock();
            }
            catch (RemoteStorageException e)
            {
                HandleStartManifestDownloadException(context, requestId, e, ServerError.RemoteStorageNotAvailable);
            }
            catch (Exception e)
            {
                HandleStartManifestDownloadException(context, requestId, e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// Clears the request and answers with XmitComplete and the given status.
        /// </summary>
        private static void HandleStartManifestDownloadException(IServerConnector context, long requestId, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to start manifest transfer for device {0}, request-id={1}", context.DeviceId, requestId), e);
            context.ClearRequestState(requestId, () => { });
            context.Callback.XmitComplete(requestId, status);
        }

        /// <summary>
        /// Sends a file as a single metadata object. A test open checks the file exists and is
        /// closed at once; a missing file answers FileNotFound. The request is stored before the
        /// transfer starts, and the first block is sent outside the try, so send errors are not
        /// treated as setup failures. Setup failures answer and are rethrown.
        /// </summary>
        private void StartMetaFileTransfer(IServerConnector context, long requestId, string objectName, IFileOpener fs, string path, string operationName)
        {
            DataTransferer dataTransferer;
            try
            {
                var fileProperties = new FileProperties { path = path, type = FileType.MetaData };
                // The stream is only a presence test and is disposed before the real transfer
                // opens the file again.
                using (IFileStream stream = fs.OpenFileRead(fileProperties))
                {
                    if (stream == null)
                    {
                        logger.DebugFormat("Object '{0}' was not found under path '{1}' for operation '{2}', request-id={3}", objectName, path, operationName, requestId);
                        context.Callback.XmitComplete(requestId, ServerError.FileNotFound);
                        return;
                    }
                }

                // Clears the request when the transfer completes.
                var requestCleaner = new RequestCleaner(context, requestId, operationName);

                OptimizationOptions optimizationOptions = new OptimizationOptions(context.ConfigEnvironmentSupplier);
                var objectSupplier = new SingleObjectSupplier(fs, path, objectName, optimizationOptions, null, requestCleaner.OnComplete, ServerCommonEnvironment.NetEnvironment.ChunkHashEnumeratorCache);
                
                // Built inside the try but started only after the request is stored.
                dataTransferer = new DataTransferer(objectSupplier, blockSize, new ServerToClientXmit(context.Callback, requestId));
                var request = new SingleObjectRequest(DataHandlerUtils.CreateDataHandler(environment, objectSupplier), requestId);
                // Stored before BeginTransferNextBlock, so client responses find the handler.
                context.SetRequestState(requestId, request);
            }
            catch (RemoteStorageException e)
            {
                HandleStartMetaFileTransfer(requestId, context, e, ServerError.RemoteStorageNotAvailable);
                throw;
            }
            catch (Exception e)
            {
                HandleStartMetaFileTransfer(requestId, context, e, ServerError.InternalError);
                throw;
            }

            // Outside the try, so its exceptions reach the caller without a second error reply.
            dataTransferer.BeginTransferNextBlock();
        }

        /// <summary>
        /// In-memory variant of the metadata transfer: null content answers FileNotFound, otherwise
        /// it follows the same setup, store and start order as the file variant.
        /// </summary>
        private void StartMetaFileTransfer(IServerConnector context, long requestId, string objectName, byte[] content, string operationName)
        {
            DataTransferer dataTransferer;
            try
            {
                // Null content arrives from GetPolicy, GetMinimalSet or the domain join path when
                // nothing is available.
                if (content == null)
                {
                    logger.DebugFormat("Object '{0}' was null for operation '{1}', request-id={2}", objectName, operationName, requestId);
                    context.Callback.XmitComplete(requestId, ServerError.FileNotFound);
                    return;
                }
            
                var requestCleaner = new RequestCleaner(context, requestId, operationName);

                OptimizationOptions optimizationOptions = new OptimizationOptions(context.ConfigEnvironmentSupplier);
                var objectSupplier = new SingleObjectSupplier(content, objectName, optimizationOptions, null, requestCleaner.OnComplete, ServerCommonEnvironment.NetEnvironment.ChunkHashEnumeratorCache);

                dataTransferer = new DataTransferer(objectSupplier, blockSize, new ServerToClientXmit(context.Callback, requestId));
                var request = new SingleObjectRequest(DataHandlerUtils.CreateDataHandler(environment, objectSupplier), requestId);
                context.SetRequestState(requestId, request);
            }
            catch (RemoteStorageException e)
            {
                HandleStartMetaFileTransfer(requestId, context, e, ServerError.RemoteStorageNotAvailable);
                throw;
            }
            catch (Exception e)
            {
                HandleStartMetaFileTransfer(requestId, context, e, ServerError.InternalError);
                throw;
            }

            dataTransferer.BeginTransferNextBlock();
        }

        /// <summary>
        /// Clears the request and answers with XmitComplete; the caller rethrows afterwards.
        /// </summary>
        private static void HandleStartMetaFileTransfer(long requestId, IServerConnector context, Exception e, ServerError status)
        {
            logger.Error(String.Format("Failed to start meta file transfer for device {0}, request-id={1}",context.DeviceId, requestId), e);
            context.ClearRequestState(requestId, () => { });
            context.Callback.XmitComplete(requestId, status);
        }

        #endregion
    }
}
