/*
 * Serves cached image files to peers over TCP. Startup loads the cache and opens a listener whose
 * PeerProxyFactory creates a BranchReflectorConnector for each connection, and each connector's
 * RequestImage lands here. A request is admitted only while the number of distinct active device
 * ids stays within branchReflectorConnectionLimit. It then streams the requested signatures from
 * the cache through a DataTransferer into an ImagePeerXmit. At the end, OnDownloadComplete may
 * rewrite the status to ask the peer to retry and start a background download, and
 * OnTransferComplete frees the device slot. Agent must be set before requests arrive, because
 * every admission and release reports to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Events;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;

using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.Transport;
using Ralsalia.Net.DataTransfer;
using System.Linq;

namespace Ralsalia.Agent.BranchCasting
{
    public class BranchReflectorServer : IBranchReflector
    {
        private static readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(BranchReflectorServer));

        private readonly IBranchReflectorCache cache;

        /// <summary>
        /// Size of each stream block sent to a peer; 16384 when netBlockSize is not configured.
        /// </summary>
        private readonly int xmitBlockSize;
        private readonly INetEnvironment netEnvironment;
        private readonly IEventReporter eventReporter;
        private readonly IBranchReflectorFileDownloader fileDownloader;

        private Listener listener;
        private bool active;
        private IAgent agent;

        public IBranchReflectorCache Cache
        {
            get { return cache; }
        }

        public IAgent Agent
        {
            get { return agent; }
            set
            {
                agent = value;
                // Each assignment also initialises the file downloader with the new agent.
                fileDownloader.Init(agent);
            }
        }

        public bool Active
        {
            get { return active; }
        }

        // used to sync access to activeClients collection
        private readonly object activeClientLock = new object();
        /// <summary>
        /// Device ids with a transfer in progress. Being a set, a second request from the same id
        /// does not raise the count, and the first completion for that id removes it.
        /// </summary>
        private readonly HashSet<long> activeClients;

        internal delegate ServerError OnDownloadCompleteHandler(ServerError status);

        internal class ImagePeerXmit : PeerXmit
        {
            private readonly OnDownloadCompleteHandler onDownloadComplete;
            private readonly ImageInfo imageInfo;
            private readonly long contextDeviceId;

            public ImagePeerXmit(IRemotePeerChannel remotePeer, OnDownloadCompleteHandler onDownloadComplete, ImageInfo imageInfo, long contextDeviceId) : base(remotePeer)
            {
                this.onDownloadComplete = onDownloadComplete;
                this.imageInfo = imageInfo;
                this.contextDeviceId = contextDeviceId;
            }

            /// <summary>
            /// The server's completion handler runs first, so the peer receives the possibly
            /// rewritten status, for example BranchReflectorCaching, instead of the raw one.
            /// </summary>
            public override void XmitComplete(ServerError status, OnXmitBlockSent callback)
            {
                status = onDownloadComplete(status);
                logger.DebugFormat("Transferring files for {0}, context-id: {1} completed with status {2}", imageInfo, contextDeviceId, status);
                base.XmitComplete(status, callback);
            }
        }

        public BranchReflectorServer(INetEnvironment netEnvironment, IBranchReflectorStructuresCreator structuresCreator, IEventReporter eventReporter)
        {
            this.netEnvironment = netEnvironment;
            this.eventReporter = eventReporter;
            // Cache failures are reported through ReportEvent as a critical client event.
            cache = structuresCreator.CreateCache(ReportEvent);
            fileDownloader = structuresCreator.CreateFileDownloader(cache);

            this.xmitBlockSize = ConfigEnvironment.GetConfigNumericInt("netBlockSize", 16384);
            this.listener = null;
            this.active = false;
            activeClients = new HashSet<long>();
        }

        private void ReportEvent(Exception exception)
        {
            eventReporter.ReportEvent(EventType.Clients, EventSeverity.Critical, 20173L, 20254L, exception.Message, TimeSpan.Zero,
                status =>
                {
                    if (!status.IsSuccess)
                    {
                        logger.Debug("Failed to report event on Branch Reflector cache load failure.", exception);
                    }
                });
        }

        public void Startup()
        {
            logger.InfoFormat("Starting up proxy server...");
            try
            {
                cache.Load();
                logger.InfoFormat("Cache loaded successfully");

                PublisherCallbackManager cb = new PublisherCallbackManager(() => { }, () => { });

                //
                // This call will cause us to try to connect to the NetApp using
                // UDP.  The connection will fail, but we will resolve the
                // IP address of our machine.
                //
                int port = int.Parse(ConfigEnvironment.GetConfigString("branchReflectorBindPort"));
                // A missing or non-numeric branchReflectorBindPort makes int.Parse throw, which
                // lands in the catch below.
                IPEndPoint bindTo = new IPEndPoint(NetUtils.ResolveIpAddress(ConfigEnvironment.GetConfigString("branchReflectorTargetHostName")), port);

                listener = new Listener(
                    new TcpSocketWrapper(),
                    bindTo,
                    10,
                    new DefaultProtocolFactory(),
                    new PeerProxyFactory(this),
                    null,
                    netEnvironment,
                    cb);

                // Set only after the listener is built, so any failure above leaves the server
                // inactive.
                active = true;

                activeClients.Clear();
                logger.InfoFormat("Proxy server listener is started on port {0}", port);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate; any other exception is only logged, and Active stays
                // false.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Fatal("Error starting proxy server", e);
            }
        }

        public void Shutdown()
        {
            logger.InfoFormat("Stopping proxy server");
            if (listener != null)
            {
                listener.Close();
            }
            fileDownloader.AbortDownload();
            cache.Unload();
            active = false;
        }

        public void RequestImage(IBranchReflectorConnector context, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries)
        {
            logger.DebugFormat("[{0}] Requested files from {1}, file count: {2}", context, imageInfo, signatures.Length);

            // Example: with the default limit of 10 and ten devices active, an eleventh gives 11 >
            // 10, so it is refused with ThresholdExceeded. AbortTransaction sends that to the peer
            // and then runs the usual completion cleanup.
            if (!TryAddActiveConnection(context.DeviceId))
            {
                AbortTransaction(context, ServerError.ThresholdExceeded);
                return;
            }

            try
            {
                var supplier = new BranchReflectorStreamSupplier(context, cache, signatures, OnTransferComplete);
                // Registered on the connector so a disconnect in mid-transfer completes this
                // supplier with NetworkError.
                context.SetActiveRequest(supplier);

                // The completion lambda reads supplier.Skipped only when the transfer ends and
                // passes it on as filesNotInCache.
                var xmiter = new DataTransferer(supplier, xmitBlockSize,
                                    new ImagePeerXmit(
                                        context.RemotePeer,
                                        (status) => OnDownloadComplete(status, imageInfo, context.DeviceId, supplier.Skipped, initiateRetries),
                                        imageInfo,
                                        context.DeviceId));

                xmiter.BeginTransfer();
            }
            catch (Exception e)
            {
                logger.Warn("Error preparing cache stream to send", e);
                // Any failure while setting up is reported to the peer as FileNotFound, and the
                // device slot is released.
                AbortTransaction(context, ServerError.FileNotFound);
            }
        }

        private static bool ConnectionLimitExceeded(int newValue)
        {
            // The limit defaults to 10 when branchReflectorConnectionLimit is not configured.
            int connLimit = ConfigEnvironment.GetConfigNumericInt("branchReflectorConnectionLimit", 10);
            return (newValue > connLimit);
        }

        private void AbortTransaction(IBranchReflectorConnector context, ServerError status)
        {
            context.RemotePeer.XmitComplete(status);
            OnTransferComplete(context, status);
        }

        /// <summary>
        /// Both normal ends, reached through the supplier's callback, and aborts pass through here.
        /// The connector's active request is cleared before the device slot is freed.
        /// </summary>
        private void OnTransferComplete(IBranchReflectorConnector context, ServerError status)
        {
            logger.DebugFormat("[{0}] Transfer completed with status {1}", context, status);

            context.CleanActiveRequest();
            RemoveActiveConnection(context.DeviceId);
        }

        private bool TryAddActiveConnection(long deviceId)
        {
            lock (activeClientLock)
            {
                logger.TraceFormat("Branch reflector has {0} active clients", activeClients.Count);
                // The check and the add happen under one lock, so two concurrent requests cannot
                // both take the last slot.
                if (ConnectionLimitExceeded(activeClients.Count + 1))
                {
                    logger.DebugFormat("[{0}] Request will be denied due to connection limit ({1} was reached)", deviceId, activeClients.Count);
                    return false;
                }

                activeClients.Add(deviceId);
            }

            // Reported outside the lock; UpdateActiveConnections takes its own snapshot.
            UpdateActiveConnections();
            return true;
        }

        private void RemoveActiveConnection(long deviceId)
        {
            lock (activeClientLock)
            {
                activeClients.Remove(deviceId);
            }

            UpdateActiveConnections();
        }

        public void UpdateActiveConnections()
        {
            long[] deviceIds;

            lock (activeClientLock)
            {
                // The snapshot is copied under the lock so the agent callback runs without holding
                // it.
                deviceIds = ToArray(activeClients);
            }

            Agent.UpdateConnectedClients(deviceIds);
        }

        /// <summary>
        /// Copies the ids in enumeration order. The set is enumerated directly, so callers hold
        /// activeClientLock.
        /// </summary>
        private static long[] ToArray(ICollection<long> set)
        {
            long[] array = new long[set.Count];
            int pos = 0;

            foreach (long id in set)
            {
                array[pos++] = id;
            }

            return array;
        }

        private ServerError OnDownloadComplete(ServerError status, ImageInfo imageInfo, long contextDeviceId, IList<Signature> filesNotInCache, bool initiateRetries)
        {
            ServerError newStatus = status;
            if (!status.IsSuccess)
            {
                // An inconsistent-state error also requests a cache rebuild, alongside the retry
                // handling below.
                if (status.Equals(new ServerError(ServerError.Code.InconsistentReflectorState)))
                {
                    cache.RequestCacheRebuild(false);
                }

                if (ShouldPeerRetry(status, filesNotInCache, initiateRetries))
                {
                    // A connection-limit refusal becomes BranchReflectorBusy; every other
                    // retryable failure becomes BranchReflectorCaching.
                    newStatus = status.Equals(ServerError.ThresholdExceeded) ?
                        ServerError.BranchReflectorBusy :
                        ServerError.BranchReflectorCaching;

                    bool useLocalFiles = ConfigEnvironment.GetConfigBool("branchReflectorsUseLocalFiles", true);
                    // Missing files are fetched in the background unless local files are in use
                    // and the cache is not ready yet. The download's own status is ignored.
                    if (!useLocalFiles || cache.CacheReady)
                        fileDownloader.DownloadFiles(imageInfo, contextDeviceId, filesNotInCache, downloadStatus => { });
                }
            }

            return newStatus;
        }

        private bool ShouldPeerRetry(ServerError status, ICollection<Signature> filesNotInCache, bool initiateRetries)
        {
            bool useLocalFiles = ConfigEnvironment.GetConfigBool("branchReflectorsUseLocalFiles", true);
            // Example: with three files missing, local files enabled and the cache still loading,
            // the peer is told to retry. Once the cache is ready, a retry also needs an active
            // downloader and initiateRetries. An inconsistent-state error always asks for a retry,
            // even with nothing missing.
            return (
                (filesNotInCache.Count > 0) &&
                ((useLocalFiles && !cache.CacheReady) ||
                 (fileDownloader.IsActive && initiateRetries)))

                || status.Equals(new ServerError(ServerError.Code.InconsistentReflectorState)); // this means that our cache was out of sync with the agent's cache and invalidated it
        }
    }
}
