/*
 * Routes base image requests to peer cache agents built from a configured reflector list, keeping
 * at most one live proxy, built for the first address of the list's first reflector. Startup,
 * UpdateActiveReflectors and RequestBaseImage call InitProxyIfNeeded. While active, it drops a
 * proxy whose reflector is no longer listed and creates one when none exists. Each request keeps
 * its own reflector queue; on a non-retry failure it moves to the next address or reflector, the
 * manager switches proxy to match, and the request is resent until it succeeds or its queue runs
 * out. Synchronized members and lock(this) share the same instance lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent.BranchCasting
{
    public class PeerCacheAgentManager : IPeerCacheAgentManager, IPeerCacheAgent
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PeerCacheAgentManager));

        #region BaseImageRequestContext class
        /// <summary>
        /// Holds one request's arguments plus its own queue of reflectors to try and the proxy it
        /// is currently using.
        /// </summary>
        private class BaseImageRequest
        {
            private readonly long deviceId;
            private readonly ImageInfo imageInfo;
            private readonly IStreamingManifest manifest;
            private readonly IFileCreator fileCreator;
            private readonly OnBaseImageAvailable callback;
            private readonly bool initiateRetries;
            private readonly OnBaseImageEntryAvailable itemCallback;
            private readonly LinkedList<ReflectorInfo> reflectors;

            public BaseImageRequest(long deviceId, ImageInfo imageInfo,
                                    IStreamingManifest manifest, IFileCreator fileCreator,
                                    bool initiateRetries,
                                    OnBaseImageAvailable callback,
                                    OnBaseImageEntryAvailable itemCallback, IEnumerable<ReflectorInfo> reflectors)
            {
                this.deviceId = deviceId;
                this.imageInfo = imageInfo;
                this.manifest = manifest;
                this.fileCreator = fileCreator;
                this.initiateRetries = initiateRetries;
                this.callback = callback;
                this.itemCallback = itemCallback;
                this.reflectors = CopyReflectorList(reflectors);
            }

            public long DeviceId
            {
                get { return deviceId; }
            }

            public ImageInfo ImageInfo
            {
                get { return imageInfo; }
            }

            public IStreamingManifest Manifest
            {
                get { return manifest; }
            }

            public IFileCreator FileCreator
            {
                get { return fileCreator; }
            }

            public OnBaseImageAvailable Callback
            {
                get { return callback; }
            }

            public OnBaseImageEntryAvailable ItemCallback
            {
                get { return itemCallback; }
            }

            /// <summary>
            /// The reflector at the head of the request's queue; valid only while HasMoreReflectors
            /// is true.
            /// </summary>
            public ReflectorInfo CurrReflectorInfo
            {
                get { return reflectors.First.Value; }
            }

            public bool InitiateRetries
            {
                get { return initiateRetries; }
            }

            public IPeerCacheAgent Proxy { get; set; }

            /// <summary>
            /// ConnectFailure fallback: the failed address is removed, and the whole reflector only
            /// when that was its last address. Example: [R1(a1, a2), R2(b1)] becomes [R1(a2),
            /// R2(b1)] after one failure and [R2(b1)] after a second.
            /// </summary>
            public void MoveToNextAddress()
            {
                if (CurrReflectorInfo.Addresses.Count == 1)
                    reflectors.RemoveFirst();
                else
                    CurrReflectorInfo.Addresses.RemoveFirst();
                // Clearing Proxy makes the completion handler take the manager's current proxy.
                Proxy = null;
            }

            public void MoveToNextReflector()
            {
                reflectors.RemoveFirst();
                Proxy = null;
            }

            public bool HasMoreReflectors()
            {
                return reflectors.Count > 0;
            }

            private static LinkedList<ReflectorInfo> CopyReflectorList(IEnumerable<ReflectorInfo> list)
            {
                // The request gets its own LinkedList, so removing reflectors from it leaves the
                // manager's list unchanged; each entry is built anew from the configured one.
                LinkedList<ReflectorInfo> froms = new LinkedList<ReflectorInfo>();
                foreach (ReflectorInfo current in list)
                    froms.AddLast(new ReflectorInfo(current));
                return froms;
            }
        }
        #endregion

        private readonly IAgentEnvironment agentEnvironment;

        /// <summary>
        /// The single proxy in use and the reflector it was built for; both are null together
        /// whenever no proxy exists.
        /// </summary>
        private IPeerCacheAgent currProxy;
        private ReflectorInfo currReflectorInfo;
        private bool active;
        private readonly List<ReflectorInfo> reflectors;

        public PeerCacheAgentManager(IAgentEnvironment agentEnvironment)
        {
            this.agentEnvironment = agentEnvironment;
            this.reflectors = new List<ReflectorInfo>();
        }

        public bool Active
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return active; }
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool ProceedToServer
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return false; }
        }

        /// <summary>
        /// The live list is returned, not a copy, so callers see later changes made by
        /// UpdateActiveReflectors.
        /// </summary>
        public List<ReflectorInfo> GetPotentialBranchReflectorList()
        {
            return reflectors;
        }

        public ReflectorInfo GetCurrentBranchReflector()
        {
            return currReflectorInfo;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Startup()
        {
            active = true;
            InitProxyIfNeeded();
        }

        /// <summary>
        /// The fields are cleared under the lock and the proxy is shut down outside it, so no other
        /// call can reach it while it stops.
        /// </summary>
        public void Shutdown()
        {
            IPeerCacheAgent proxy;
            lock (this)
            {
                proxy = currProxy;
                currProxy = null;
                currReflectorInfo = null;
                active = false;
            }
            if (proxy != null)
                proxy.Shutdown();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RequestBaseImage(long deviceId, ImageInfo imageInfo,
                                     IStreamingManifest manifest,
                                     IFileCreator fileCreator, bool initiateRetries,
                                     OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback)
        {

            InitProxyIfNeeded();
            if (currProxy == null)
            {
                logger.DebugFormat("Got RequestBaseImage when not active or no configured proxies");
                // The failure callback is queued to a worker thread rather than called inline, so
                // it does not run inside this synchronized call.
                agentEnvironment.ThreadServices.QueueWorkItem(() => callback.Invoke(ServerError.InvalidAgentState));
                return;
            }

            // The request starts on the current proxy with its own reflector queue, so its later
            // fallbacks do not reorder the manager's list.
            BaseImageRequest baseImageRequest = new BaseImageRequest(deviceId, imageInfo,
                                                                     manifest, fileCreator,
                                                                     initiateRetries,
                                                                     callback, itemCallback, reflectors)
                                                    {Proxy = currProxy};
            RequestBaseImage(baseImageRequest);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CancelActiveRequests()
        {
            if (currProxy != null)
                currProxy.CancelActiveRequests();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateActiveReflectors(IList<ReflectorInfo> reflectors)
        {
            // Clearing first means DropRedundantProxy always drops the current proxy, even when
            // the same reflector is still listed; InitProxyIfNeeded then builds a fresh one only
            // if the manager is active.
            this.reflectors.Clear();
            DropRedundantProxy();

            this.reflectors.AddRange(reflectors);
            InitProxyIfNeeded();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void InitProxyIfNeeded()
        {
            if (!active)
                return;

            // A proxy whose reflector is no longer listed is shut down before a new one may be
            // created for the list's first entry.
            DropRedundantProxy();
            EnsureActiveProxy();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void EnsureActiveProxy()
        {
            // Only the list's first entry is tried; if it has no addresses, InitNewProxy does
            // nothing and no proxy exists.
            if (currProxy == null && reflectors.Count > 0)
                InitNewProxy(reflectors[0]);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void InitNewProxy(ReflectorInfo reflectorInfo)
        {
            if (ValidReflector(reflectorInfo))
            {
                currProxy = CreatePeerCacheAgent(reflectorInfo.FirstAddress);
                currReflectorInfo = reflectorInfo;
                currProxy.Startup();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DropRedundantProxy()
        {
            // With no proxy, currReflectorInfo is null, so this calls DropProxy with a null proxy,
            // which just resets the already null fields.
            if (!reflectors.Contains(currReflectorInfo))
                DropProxy(currProxy);
        }

        private bool ValidReflector(ReflectorInfo reflectorInfo)
        {
            return reflectorInfo.Addresses != null && reflectorInfo.Addresses.Count > 0;
        }

        /// <summary>
        /// Returns true only when the given proxy was still current and has been cleared, which
        /// tells the caller to create the next proxy; a proxy already replaced returns false and is
        /// not shut down again.
        /// </summary>
        private bool DropProxy(IPeerCacheAgent proxy)
        {
            lock (this)
            {
                if (proxy != currProxy)
                    return false;
                currProxy = null;
                currReflectorInfo = null;
            }
            if (proxy != null)
                proxy.Shutdown();
            return true;
        }

        private void RequestBaseImage(BaseImageRequest baseImageRequest)
        {
            // Completion goes through BiDownloadCompletion so a failure can trigger fallback and a
            // resend of the same request.
            baseImageRequest.Proxy.RequestBaseImage(baseImageRequest.DeviceId,
                                                    baseImageRequest.ImageInfo,
                                                    baseImageRequest.Manifest,
                                                    baseImageRequest.FileCreator,
                                                    baseImageRequest.InitiateRetries,
                                                    status => BiDownloadCompletion(status, baseImageRequest),
                                                    baseImageRequest.ItemCallback);
        }

        private void BiDownloadCompletion(ServerError status, BaseImageRequest baseImageRequest)
        {
            logger.DebugFormat("BI Download from reflector {0} completed with status {1}", currReflectorInfo, status);
            // With retries requested, an agent that is not yet ready is treated like an
            // unavailable reflector.
            if (status == ServerError.InvalidAgentState && baseImageRequest.InitiateRetries)
            {
                // The agent is not in a valid state to respond, but it should be available eventually
                status = ServerError.BranchReflectorNotAvailable;
            }

            // Success and branch reflector retry statuses go straight to the caller; any other
            // status triggers fallback.
            if (status != ServerError.Success && !status.IsBranchReflectorRetryStatus)
            {
                bool proxyActive;
                lock (this)
                {
                    proxyActive = DropProxy(baseImageRequest.Proxy);
                    FallbackToNext(baseImageRequest, status);
                    // Only the request that dropped the current proxy creates the next one; a
                    // request whose proxy was already replaced simply uses whatever proxy is
                    // current.
                    if (proxyActive && baseImageRequest.HasMoreReflectors())
                    {
                        InitNewProxy(baseImageRequest.CurrReflectorInfo);
                        logger.DebugFormat("Changing active reflector to {0}", currReflectorInfo);
                    }
                    // The request may end up on a proxy built for a reflector other than its own
                    // queue head, if another request has already switched.
                    baseImageRequest.Proxy = currProxy;
                }
                // With no proxy left, the last failure status is passed to the caller.
                if (baseImageRequest.Proxy != null)
                    RequestBaseImage(baseImageRequest);
                else
                    baseImageRequest.Callback(status);
            }
            else
            {
                baseImageRequest.Callback(status);
            }
        }

        private static void FallbackToNext(BaseImageRequest baseImageRequest, ServerError status)
        {
            if (status == ServerError.ConnectFailure)
                // Leave the reflector, try the next address
                baseImageRequest.MoveToNextAddress();
            else
                // Move to next reflector
                baseImageRequest.MoveToNextReflector();
        }

        private IPeerCacheAgent CreatePeerCacheAgent(string address)
        {
            return agentEnvironment.CreatePeerCacheAgent(address);
        }
    }
}
