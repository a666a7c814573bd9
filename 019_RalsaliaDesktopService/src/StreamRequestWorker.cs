/*
 * Receives file-open requests from a driver through a stream pipe and, for each one, lets the open
 * proceed, fails it, or holds the requesting process while the file is downloaded through the
 * agent. The constructor loads the streaming manifest, reads extension lists from configuration,
 * connects the pipe and sets the driver mode. StartStreamLoop then starts a thread that pulls
 * requests and a worker that regularly fails held requests past their timeout. Pending requests
 * are kept per file index number in streamRequestMap, and the agent's completion callback releases
 * them by completing or failing each. The maps and sets are shared by the loop thread, the
 * cleaning worker and the callback, which each take workerLock before touching them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Handles stream requests coming in from the driver.
    /// 
    /// All accesses to the worker synchronized by locking the workerLock object.
    /// 
    /// </summary>
    public class StreamRequestWorker : IStreamRequestWorker
    {
        #region Public Methods
        /// <summary>
        /// Order matters here: the manifest must be loaded before NeedsStreaming is read, and the
        /// pipe must be connected before the driver mode can be switched. The instance is stored
        /// for Get before any other step runs.
        /// </summary>
        public StreamRequestWorker()
        {
            the = this;

            LoadStreamingManifest();

            ParseConfig();

            Connect();

            // With a manifest present the driver goes into streaming mode. Without one it goes
            // into non-streaming mode and the driver's streaming registry value is removed.
            if (NeedsStreaming)
            {
                streamPipe.SwitchDriverToStreamingMode();
                return;
            }

            HandleSwitchToNotStreaming();
        }

        /// <summary>
        /// Used when the constructor finds no manifest; FinishStreaming performs the same two steps
        /// inline after clearing its state.
        /// </summary>
        private void HandleSwitchToNotStreaming()
        {
            streamPipe.SwitchDriverToNonStreamingMode();
            DeleteDriverStreamingValue();
        }

        /// <summary>
        /// Returns the most recently constructed worker, or null if no constructor has run yet.
        /// </summary>
        public static IStreamRequestWorker Get()
        {
            return the;
        }

        public void StartStreamLoop()
        {
            // The loop thread is started first; the cleaning worker then calls CleaningLoopOnce
            // every CleaningLoopOnceIntervalMs (1000 ms).
            thread = T.Self.CreateThread(StreamLoop);
            thread.Start();

            StartWorkerThread();
        }

        private void StartWorkerThread()
        {
            streamingTimeoutWorker = T.Self.CreateWorkerThread(CleaningLoopOnce, CleaningLoopOnceIntervalMs);
        }

        /// <param name="graceful">TRUE to wait until thread end</param>
        public void Abort(bool graceful)
        {
            // The cleaning worker is stopped first, so no periodic timeout pass runs while the
            // pending requests are failed below. The map is cleared before AbortStreamLoop
            // disposes the pipe.
            if (streamingTimeoutWorker != null)
            {
                streamingTimeoutWorker.Abort(graceful);
            }

            streamingTimeoutWorker = null;

            FailAllPendingRequests();
            AbortStreamLoop(graceful);
        }

        public void CancelPendingIo()
        {
            // Does the same as the first part of Abort, but the loop thread, the cleaning worker
            // and the pipe keep running, so new requests are still accepted.
            FailAllPendingRequests();
        }

        /// <summary>
        /// Cancels all pending I/O for requesting process specified by <paramref name="requesterPid"/>
        /// </summary>
        /// <param name="requesterPid">PID of process whose pending I/O work is to be canceled</param>
        public void CancelPendingIoForProcess(uint requesterPid)
        {
            // Unlike FailAllPendingRequests, matching requests stay in streamRequestMap with their
            // blocked flag cleared. A later download completion still finds them, removes them and
            // sends nothing more to the driver for them.
            using (T.Self.CreateSynchronizer(workerLock))
            {
                logger.InfoFormat("Failing pending requests for pid {0}", requesterPid);

                foreach (var key in streamRequestMap.Keys)
                {
                    CancelProcessRequestsForPath(requesterPid, key);
                }
            }     
        }

        /// <summary>
        /// Only requests whose requestPid matches are touched. A matching request that is already
        /// unblocked goes through FailStreamRequest without a pipe call, but it is still logged.
        /// </summary>
        private void CancelProcessRequestsForPath(uint requesterPid, long indexNumber)
        {
            var requests = streamRequestMap[indexNumber];
            foreach (StreamRequest request in requests)
            {
                if (request.requestPid == requesterPid)
                {
                    LogCancelProcessStreamingRequest(indexNumber);
                    SafeFailStreamRequest(request);
                }
            }
        }

        public bool NeedsStreaming
        {
            get
            {
                // True exactly while a manifest is loaded, that is, from LoadStreamingManifest
                // until FinishStreaming clears it.
                return (null != manifest);
            }
        }

        public IManifest StreamingManifest
        {
            get
            {
                return manifest;
            }
        }

        public void FinishStreaming()
        {
            // The manifest and cancel-flag files are deleted first. The in-memory manifest and
            // offline map are then cleared under the lock, so any request that arrives afterwards
            // is judged irrelevant and completed. Last, the driver leaves streaming mode.
            win32FileSystem.DeleteFile(paths.GetPath(SpecialPath.StreamingManifestPath));
            win32FileSystem.DeleteFile(paths.GetPath(SpecialPath.StreamCancelFlag));
            using (T.Self.CreateSynchronizer(workerLock))
            {
                manifest = null;

                offlineFileMap = null;
            }
            
            streamPipe.SwitchDriverToNonStreamingMode();
            DeleteDriverStreamingValue();
        }

        /// <exception cref="LocalException">Saved streaming list is corrupted</exception>
        public void CancelStreaming()
        {
            // The purge must run before FinishStreaming, because FinishStreaming sets manifest to
            // null.
            T.Self.PurgeOfflineFiles(manifest);

            FinishStreaming();
        }

        public void OnStreamingItemComplete(string path)
        {
            // Looks up the node by its lower-cased path and delivers it. Unlike DownloadSucceeded,
            // it does not touch downloadedFiles or any pending requests.
            T.Self.DeliverOfflineFile(StreamingNode(path), false);
        }

        public DesktopStreamingStatus PendingRequests
        {
            get
            {
                // Builds a new snapshot on every read.
                return new DesktopStreamingStatus(SafeCopyOfStreamingItems());
            }
        }

        #endregion

        #region Parsing

        /// <summary>
        /// These sets are read once at construction, so later changes to these keys are not seen.
        /// The properties below, by contrast, query configuration on every access.
        /// </summary>
        private void ParseConfig()
        {
            xpExtensions = GetSplittedConfigString("winxpSafeDownloadExtensions");
            win7Extensions = GetSplittedConfigString("win7SafeDownloadExtensions");
            peExtensions = GetSplittedConfigString("peFileTypes");
            noBlockFileExtensions = GetSplittedConfigString("noBlockFileExtensions");
        }

        /// <summary>
        /// Read on every access. A value of zero turns off the quick-fetch blocking path in
        /// CanBeQuicklyFetched.
        /// </summary>
        private int MaxStreamingBlockSeconds
        {
            get
            {
                return T.Self.GetConfiguration().GetConfigInt("maxStreamingBlockSeconds");
            }
        }

        private uint OnDemandPriorityBoost
        {
            get
            {
                // Added to a node's Priority each time DownloadFileFromAgent starts a download for
                // it; the configured int is cast to uint.
                return (uint)(T.Self.GetConfiguration().GetConfigInt("streamingOnDemandPriorityBoost"));
            }
        }

        private uint StreamingRequestTimeoutSeconds
        {
            get
            {
                // Compared in StreamingDownloadTimeout against the time elapsed since blockedTime.
                return (uint)T.Self.GetConfiguration().GetConfigInt("streamingRequestTimeoutSeconds");
            }
        }

        private int NoBlockFileSizeThreshold
        {
            get
            {
                // Files with a no-block extension whose size is at least this many bytes are
                // downloaded without holding the requester. The value is read through the config
                // field captured at construction.
                return config.GetConfigInt("noBlockFileSizeThreshold");
            }
        }

        private HashSet<string> GetSplittedConfigString(string key)
        {
            // Matching ignores case, so the entry "exe;Dll" gives a set that matches both "EXE"
            // and "dll". Split keeps empty pieces, so "a;;b" also adds an empty-string member.
            return new HashSet<string>(config.GetConfigString(key).Split(';'), StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Pending Requests

        /// <summary>
        /// Yields one item per distinct pair of pid and path, with paths compared ignoring case.
        /// For example, two requests from pid 10 for "A.txt" and "a.txt" under different index
        /// numbers give a single item. The array is built under the lock, so later changes to the
        /// map do not affect it.
        /// </summary>
        private Ralsalia.Common.DesktopStreamingItem[] SafeCopyOfStreamingItems()
        {
            List<Ralsalia.Common.DesktopStreamingItem> items;
            Dictionary<uint, HashSet<string>> pidsPaths;
            using (T.Self.CreateSynchronizer(workerLock))
            {
                items = new List<Ralsalia.Common.DesktopStreamingItem>();
                pidsPaths = new Dictionary<uint, HashSet<string>>();
                foreach (var requests in streamRequestMap.Values)
                {
                    foreach (var request in requests)
                    {
                        if (!pidsPaths.ContainsKey(request.requestPid))
                        {
                            pidsPaths[request.requestPid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        }

                        if (!pidsPaths[request.requestPid].Contains(request.path))
                        {
                            items.Add(StreamRequestToStreamingItem(request));
                            pidsPaths[request.requestPid].Add(request.path);
                        }
                    }
                }

                return items.ToArray();
            }
        }

        private Ralsalia.Common.DesktopStreamingItem StreamRequestToStreamingItem(StreamRequest request)
        {
            // Progress and length stay 0 when no token is stored for the index, for example when
            // the agent returned null or the download has already finished.
            ulong progress = 0;
            ulong length = 0;
            if (fileProgress.ContainsKey(request.indexNumber))
            {
                progress = fileProgress[request.indexNumber].ByteCount;
                length = fileProgress[request.indexNumber].TotalBytes;
            }

            return new Ralsalia.Common.DesktopStreamingItem(
                        request.path,
                        request.requestorPath,
                        request.requestPid,
                        progress,
                        length,
                        request.isRequestorBlocked);
        }
        
        /// <summary>
        /// Returns the streaming manifest node at specified logical <paramref name="path"/>
        /// </summary>
        /// <remarks>
        /// Returns null if there's no streaming manifest or node 
        /// does not exist at specifed <paramref name="path"/>
        /// </remarks>
        /// <param name="path">Logical path of streaming manifest node</param>
        private ManifestNode StreamingNode(string path)
        {
            // Manifest nodes are looked up by lower-case path; manifest must be non-null at this
            // point.
            string lowercasePath = path.ToLowerInvariant();
            return manifest.GetNode(lowercasePath);
        }

        /// <summary>
        /// Fails all pending request in the worker.
        /// </summary>
        private void FailAllPendingRequests()
        {
            // Every request is failed first and the map is cleared only after the loop, since the
            // dictionary cannot change while it is being enumerated. Completions that arrive later
            // find no requests and only deliver the file.
            using (T.Self.CreateSynchronizer(workerLock))
            {
                logger.Info("Failing all pending requests");

                foreach (var key in streamRequestMap.Keys)
                {
                    LogFailPendingStreamingRequest(key);
                    var requests = streamRequestMap[key];
                    foreach (StreamRequest request in requests)
                    {
                        SafeFailStreamRequest(request);
                    }
                }

                streamRequestMap.Clear();
            }
        }

        #endregion

        #region Driver Interface Methods

        private void FailStreamRequest(StreamRequest request)
        {
            // The blocked flag makes sure the driver is answered at most once. Completion,
            // timeout, per-process cancel and shutdown all pass through here or through
            // CompleteStreamRequest, and only the first of them reaches the pipe. The flag is
            // cleared before the pipe call, so it stays false even if the call throws.
            if (!request.isRequestorBlocked)
            {
                return;
            }

            request.isRequestorBlocked = false;
            streamPipe.FailStreamRequest(request);
        }

        private void SafeFailStreamRequest(StreamRequest request)
        {
            // The exception is logged as a warning, so one failing pipe call does not stop a loop
            // that is failing many requests.
            try
            {
                FailStreamRequest(request);
            }
            catch (Exception exception)
            {
                logger.WarnFormat("Error while failing request for {0}, {1}", request.path, exception);
            }
        }

        private void CompleteStreamRequest(StreamRequest request)
        {
            // Mirrors FailStreamRequest. Requests taken by DownloadDontBlock were already failed
            // when they arrived, so nothing is sent for them here.
            if (!request.isRequestorBlocked)
            {
                return;
            }

            request.isRequestorBlocked = false;
            streamPipe.CompleteStreamRequest(request);
        }

        #endregion Driver Interface Methods

        #region StreamRequestWorker Map Handling

        private void Connect()
        {
            // Must run before the pipe is used in any other way; the constructor calls it before
            // switching the driver mode.
            streamPipe = T.Self.CreateStreamRequestPipe();
            streamPipe.Connect();
        }

        /// <summary>
        /// Adds a blocked <paramref name="request"/> to the worker request map.
        /// </summary>
        /// <param name="request">the request</param>
        private void AddBlockedStreamRequestToMap(StreamRequest request)
        {
            // blockedTime is the starting point for StreamingDownloadTimeout. Both steps run under
            // workerLock, so the cleaning pass never sees a blocked request without its time.
            AddStreamRequestToMap(request, true);
            request.blockedTime = T.Self.UtcNow();
        }

        /// <summary>
        /// Adds an unblocked <paramref name="request"/> to the worker request map.
        /// </summary>
        /// <param name="request">the request</param>
        private void AddUnblockedStreamRequestToMap(StreamRequest request)
        {
            AddStreamRequestToMap(request, false);
        }

        private void AddStreamRequestToMap(StreamRequest request, bool isBlocked)
        {
            // Several requests for the same index share one list, kept in arrival order;
            // GetFirstFileRequestorToAnnounce relies on that order.
            request.isRequestorBlocked = isBlocked;

            if (!streamRequestMap.ContainsKey(request.indexNumber))
            {
                streamRequestMap[request.indexNumber] = new List<StreamRequest>();
            }

            streamRequestMap[request.indexNumber].Add(request);
        }

        /// <summary>
        /// Removes the requests for <paramref name="indexNumber"/> from the worker request map.
        /// </summary>
        /// <param name="indexNumber">the path of the file</param>
        /// <returns>the requests for <paramref name="indexNumber"/> just removed</returns>
        private List<StreamRequest> RemoveStreamRequestsFromMap(long indexNumber)
        {
            List<StreamRequest> streamRequests = null;
            // For an unknown index this returns a new empty list, so callers can iterate without
            // checking for null.
            streamRequestMap.TryGetValue(indexNumber, out streamRequests);

            if (streamRequests == null)
            {
                return new List<StreamRequest>();
            }

            streamRequestMap.Remove(indexNumber);
            return streamRequests;
        }

        #endregion StreamRequestWorker Map Handling

        #region StreamLoop Implementation

        public virtual void TryLoopOnce()
        {
            // A Win32Exception from the pipe, as when AbortStreamLoop disposes it during a wait,
            // is logged and the method returns so StreamLoop can check stopped. Any other
            // exception reaches StreamLoop.
            try
            {
                LoopOnce();
            }
            catch (Win32Exception exception)
            {
                logger.DebugFormat("StreamLoop interrupted (probably stopped), error: {0}", exception.Message);
            }
        }

        private void LoopOnce()
        {
            logger.Trace("Waiting for driver stream request");
            // Waits outside the lock until the driver sends a request, so the callback and the
            // cleaning worker can take workerLock in the meantime.
            StreamRequest request = streamPipe.GetStreamRequest();

            using (T.Self.CreateSynchronizer(workerLock))
            {
                UnlockedProcessStreamRequest(request);
            }
        }

        /// <summary>
        /// Processes the <paramref name="request"/> from the driver.
        /// from the driver.
        /// </summary>
        /// <remarks>workerLock must be locked before calling this method</remarks>
        /// <param name="request">the stream request</param>
        private void UnlockedProcessStreamRequest(StreamRequest request)
        {
            // Only download requests are handled; any other type is logged and gets no answer.
            switch (request.type)
            {
                case StreamRequestType.DownloadRequest:
                    HandleDownloadRequest(request);
                    break;

                default:
                    logger.WarnFormat("UnlockedProcessStreamRequest: unexpected request type {0}",
                        request.type);
                    break;
            }
        }

        /// <summary>
        /// Handles an offline file fetch request.
        /// Allows or denies the request at pipe level and optionally
        /// schedules the correct download.
        /// </summary>
        /// <remarks>
        /// Allowing the request which makes service fetch the file is always 
        /// done only after the file is no longer tracked
        /// for download in the service. This prevents the case where the service
        /// completes a download and delivers a file that is still tracked for
        /// download (and might be downloaded again).
        /// Conversely, the service can put a file in track before a download
        /// is requested or done, so fetch requests are not lost.
        /// </remarks>
        /// <param name="request">the request for download</param>
        private void HandleDownloadRequest(StreamRequest request)
        {
            // The checks run in order and the first match wins. An irrelevant request is
            // completed. A fail-list pid is failed. A safe-list pid follows the safe-list rule. A
            // large no-block file is failed and downloaded in the background. A PE-extension or
            // quickly fetchable file is held while it downloads. Anything else is failed and
            // downloaded in the background. So a pid found in both the fail list and the safe list
            // is failed.
            T.Self.LogStreamingRequest("Offline file {0} was requested by {1}", request.path, request.requestPid);

            if (IsIrrelevantRequest(request))
            {
                DontBlockDontDownloadAndComplete(request);
                return;
            }

            if (IsInFailList(request.requestPid))
            {
                DontBlockDontDownloadAndFail(request);
                return;
            }

            if (IsInSafeList(request.requestPid))
            {
                HandleSafeListRequest(request);
                return;
            }

            if (ShouldNotBlockFile(request))
            {
                DownloadDontBlock(request);
                return;
            }

            // Files with a PE extension are always held, whatever their estimated download time.
            if (IsPeFile(request.path) || CanBeQuicklyFetched(request))
            {
                BlockAndDownload(request);
            }
            else
            {
                DownloadDontBlock(request);
            }
        }

        private bool IsNoBlockFileExtension(string path)
        {
            // A path without an extension never counts as a no-block file.
            string extension = PathUtils.Extension(path);
            if (String.IsNullOrEmpty(extension))
            {
                return false;
            }

            return noBlockFileExtensions.Contains(extension);
        }

        private bool ShouldNotBlockFile(StreamRequest request)
        {
            // IsIrrelevantRequest has already ensured the index is in offlineFileMap; a node that
            // is not a FileEntry makes the cast throw. For example, with a threshold of 1,000,000
            // bytes, a 5,000,000-byte file with a listed extension is not held.
            FileEntry node = (FileEntry)offlineFileMap[request.indexNumber];
            
            if (node.Type != EntryType.File)
            {
                return false;
            }

            if (!IsNoBlockFileExtension(node.Path))
            {
                return false;
            }

            return (node.Size >= NoBlockFileSizeThreshold);
        }

        private bool CanBeQuicklyFetched(StreamRequest request)
        {
            // For example, with MaxStreamingBlockSeconds at 10, an estimate of 9.5 s returns true,
            // while an estimate of exactly 10 s returns false because the comparison is strict.
            if (0 == MaxStreamingBlockSeconds)
            {
                return false;
            }

            FileEntry node = (FileEntry)offlineFileMap[request.indexNumber];
            TimeSpan d = this.Agent().EstimateDownloadTime(node.Size);
            bool result = d.TotalSeconds < MaxStreamingBlockSeconds;

            logger.DebugFormat("Time estimated for file {0} is {1} seconds. CanBeQuicklyFetched={2}",
                request.path,
                d.TotalSeconds, result);

            return result;
        }

        private bool IsIrrelevantRequest(StreamRequest request)
        {
            // A request is relevant only when streaming is on, its index is in the manifest, the
            // file has not already been downloaded in this session, and its translated path still
            // exists in the streaming area. An irrelevant request is completed, which lets the
            // open go ahead.
            if (manifest == null)
            {
                // No streaming manifest exists.
                return true;
            }

            if (!offlineFileMap.ContainsKey(request.indexNumber))
            {
                // The request index number does not appear in the
                // streaming manifest.
                return true;
            }

            if (downloadedFiles.Contains(request.indexNumber))
            {
                // The file has already been downloaded in the current
                // streaming session.
                return true;
            }

            if (!IsInStreamingArea(PathInManifestForRequest(request)))
            {
                // The request path does not appear in the
                // streaming area.
                return true;
            }

            return false;
        }

        private void DontBlockDontDownloadAndComplete(StreamRequest request)
        {
            // The file is neither added to the map nor downloaded; the driver is answered at once.
            T.Self.LogStreamingRequest("DontBlockDontDownloadAndComplete: path {0}, requestor {1} ({2})",
                request.path, request.requestorPath, request.requestPid);

            streamPipe.CompleteStreamRequest(request);
        }

        private void DontBlockDontDownloadAndFail(StreamRequest request)
        {
            // As above, but the driver is told the open fails, and no notification is shown.
            T.Self.LogStreamingRequest("DontBlockDontDownloadAndFail: path {0}, requestor {1} ({2})",
                request.path, request.requestorPath, request.requestPid);

            streamPipe.FailStreamRequest(request);
        }

        private void BlockAndDownload(StreamRequest request)
        {
            // With the agent disconnected, the request is failed at once and a Discontinue notice
            // is shown. Otherwise the request stays held in the map until download completion,
            // per-process cancel, shutdown or timeout.
            if (!this.Agent().Connected)
            {
                T.Self.LogStreamingRequest("BlockAndDownload: agent is disconnected, failing request for {0} by {1} ({2}).",
                    request.path, request.requestorPath, request.requestPid);

                notifier.AnnounceStreaming(PathInManifestForRequest(request),
                    request.requestorPath,
                    StreamingAnnounceType.Discontinue);

                streamPipe.FailStreamRequest(request);
            }
            else
            {
                T.Self.LogStreamingRequest("BlockAndDownload: path {0}, requestor {1} ({2}).",
                    request.path, request.requestorPath, request.requestPid);

                notifier.AnnounceStreaming(PathInManifestForRequest(request),
                    request.requestorPath,
                    StreamingAnnounceType.Blocking);

                AddBlockedStreamRequestToMap(request);
                SafeDownloadFile(request);
            }
        }

        private void DownloadDontBlock(StreamRequest request)
        {
            // Always fail the request so that the process opening the file
            // will see it as cloud-only. When the file is finished downloading,
            // we will anounce the requestor (=process that invoked the fetch)
            // so that it may re-open the file.
            streamPipe.FailStreamRequest(request);
            
            // Requests that are not held are still stored, so the completion handler can find a
            // requestor to announce the finished file to.
            if (!this.Agent().Connected)
            {
                T.Self.LogStreamingRequest("DownloadDontBlock: agent is disconnected, failing request for {0} by {1} ({2}).",
                    request.path, request.requestorPath, request.requestPid);

                notifier.AnnounceStreaming(PathInManifestForRequest(request),
                    request.requestorPath,
                    StreamingAnnounceType.Discontinue);
            }
            else
            {
                T.Self.LogStreamingRequest("DownloadDontBlock: path {0}, requestor {1} ({2}).",
                    request.path, request.requestorPath, request.requestPid);

                notifier.AnnounceStreaming(PathInManifestForRequest(request),
                    request.requestorPath,
                    StreamingAnnounceType.Downloading);

                AddUnblockedStreamRequestToMap(request);
                SafeDownloadFile(request);
            }
        }

        private void HandleSafeListRequest(StreamRequest request)
        {
            // Safe-list processes never get a held download. Their file is downloaded in the
            // background when its extension is listed for the running OS family; otherwise the
            // request is refused and nothing is downloaded.
            if (IsXpOrVistaSafeFile(request) ||
                IsWin7OrLaterSafeFile(request))
            {
                DownloadDontBlock(request);
            }
            else
            {
                DontBlockDontDownloadAndFail(request);
            }
        }

        private bool IsWin7OrLaterSafeFile(StreamRequest request)
        {
            // Applies only on Windows 7 or later. On any other version it returns false, leaving
            // the decision to the XP/Vista check.
            var osVersion = T.Self.GetOsVersion();
            if (!OsVersionUtils.IsWin7OrLaterAnyBitness(osVersion))
            {
                return false;
            }

            return IsExtensionInList(request.path, win7Extensions);
        }

        private bool IsXpOrVistaSafeFile(StreamRequest request)
        {
            // Applies only on XP or Vista; on other versions it returns false.
            var osVersion = T.Self.GetOsVersion();
            if (!OsVersionUtils.IsXp(osVersion) && !OsVersionUtils.IsVistaAnyBitness(osVersion))
            {
                return false;
            }

            return IsExtensionInList(request.path, xpExtensions);
        }

        private bool IsExtensionInList(string path, HashSet<string> dictionary)
        {
            // The extension from PathUtils.Extension is used as returned; matching ignores case
            // because every set uses OrdinalIgnoreCase.
            return dictionary.Contains(PathUtils.Extension(path));
        }

        private bool IsPeFile(string path)
        {
            return IsExtensionInList(path, peExtensions);
        }

        private bool IsInSafeList(uint requestPid)
        {
            // The list of process ids is fetched again for each request.
            return T.Self.GetSafeListProcessesIds().Contains(requestPid);
        }

        private bool IsInFailList(uint requestPid)
        {
            return T.Self.GetFailListProcessesIds().Contains(requestPid);
        }

        private string PathInManifestForRequest(StreamRequest request)
        {
            // Returns the manifest's logical path for the index, which is not necessarily the same
            // string as the driver-reported request.path.
            ManifestNode node = offlineFileMap[request.indexNumber];
            return node.Path;
        }

        private void SafeDownloadFile(StreamRequest request)
        {
            // The index is added to the set in both cases. A second request for a file that is
            // already downloading only joins the map; it starts no new download and adds no new
            // priority boost.
            bool downloadInProgress = downloadsInProgress.Contains(request.indexNumber);

            downloadsInProgress.Add(request.indexNumber);
            if (downloadInProgress)
            {
                logger.DebugFormat(
                    "Urgent file (index: {0} path: {1}) download is already in progress",
                    request.indexNumber,
                    PathInManifestForRequest(request));

                return;
            }

            LogDownloadsInProgress();
            DownloadFileFromAgent(request);
        }

        private void DownloadFileFromAgent(StreamRequest request)
        {
            // The boost adds up on the node each time a download is started for it, including a
            // new download after a failed one. The result arrives later through
            // OnDownloadFileComplete, with the path mapped back to the index through
            // streamingPathToIndexNumber.
            ManifestNode node = offlineFileMap[request.indexNumber];
            node.Priority += OnDemandPriorityBoost;

            IProgressToken progress = this.Agent().DownloadFile(node, OnDownloadFileComplete);
            if (null != progress)
            {
                fileProgress[request.indexNumber] = progress;
            }
        }

        private bool IsInStreamingArea(string logical)
        {
            // A file whose entry is gone from the streaming area counts as not streamed, and
            // requests for it are completed.
            string path = streamingPathTranslator.TranslatePath(logical);
            return win32FileSystem.FileExists(path);
        }

        private void LogDownloadsInProgress()
        {
            // Lists each index in progress with its manifest path; this requires every such index
            // to be present in offlineFileMap.
            string info = "Downloads in progress: ";
            
            foreach (var key in downloadsInProgress)
            {
                info = info + key + " " + offlineFileMap[key].Path + ";";
            }
            
            logger.Debug(info);
        }

        /// <param name="graceful">TRUE to wait until thread end</param>
        private void AbortStreamLoop(bool graceful)
        {
            // do-nothing if previously aborted
            if (stopped)
            {
                return;
            }

            // Setting stopped and then disposing the pipe makes the waiting GetStreamRequest
            // throw, so StreamLoop exits. A graceful abort then joins the loop thread.
            logger.Debug("Aborting stream loop");

            stopped = true;
            
            streamPipe.Dispose();

            if (null != thread && graceful)
            {
                thread.Join();
            }
        }

        public void StreamLoop()
        {
            try
            {
                // Runs on the thread created by StartStreamLoop until stopped is set or a
                // QuitEventException arrives.
                while (!stopped)
                {
                    TryLoopOnce();
                }
            }
            catch (QuitEventException)
            {
                logger.DebugFormat("QuitEventException caught in StreamRequestWorker.StreamLoop - exiting loop.");
            }
        }

        #endregion StreamLoop Implementation

        #region OnDownloadComplete Callback

        /// <remarks>Invoked from HashCollector worker thread</remarks>
        public void OnDownloadFileComplete(ServerError status, string path)
        {
            // Runs on another thread, so it takes workerLock first. Only a Win32Exception is
            // caught; it is written to both the log and the event log, and any other exception
            // reaches the caller.
            try
            {
                using (T.Self.CreateSynchronizer(workerLock))
                {
                    UnlockedDownloadFileComplete(path, status);
                }
            }
            catch (Win32Exception exception)
            {
                string exceptionMessage = "OnDownloadFileComplete caught exception: " + exception;
                logger.Warn(exceptionMessage);
                eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.STREAMING_ERROR, EventCodes.MinorCode.NONE, exceptionMessage);
            }
        }

        private void UnlockedDownloadFileComplete(string path, ServerError status)
        {
            logger.DebugFormat("Download completed for {0} status {1}, releasing I/O ", path, status);

            // The path must be a manifest path; an unknown path makes the indexer throw
            // KeyNotFoundException.
            var indexNumber = streamingPathToIndexNumber[path];

            // A completion for an index that is not in progress is ignored entirely, so its
            // requests stay pending until they time out or are cancelled.
            if (!RemoveFromDownloadsInProgress(indexNumber, path))
            {
                return;
            }

            if (fileProgress.ContainsKey(indexNumber))
            {
                fileProgress.Remove(indexNumber);
            }

            // On success the file is delivered and marked downloaded, and its requests are
            // completed. On failure its requests are failed.
            if (status.IsSuccess)
            {
                DownloadSucceeded(indexNumber, path);
            }
            else
            {
                DownloadFailed(indexNumber, path, status);
            }
        }

        private bool RemoveFromDownloadsInProgress(long indexNumber, string path)
        {
            if (!downloadsInProgress.Contains(indexNumber))
            {
                logger.WarnFormat("Completed file (index: {0} path: {1}) is not a download in progress, ignoring.",
                    indexNumber, path);

                // No such download in progress. (Should not happen.)
                return false;
            }

            downloadsInProgress.Remove(indexNumber);
            LogDownloadsInProgress();

            return true;
        }

        /// <summary>
        /// Returns the requestor of the first request that is not held, that is, one failed on
        /// arrival that must reopen the file. Returns null when every waiting request was held.
        /// </summary>
        private string GetReleasedFileRequestorToAnnounce(long indexNumber)
        {
            if (!streamRequestMap.ContainsKey(indexNumber))
            {
                return null;
            }

            var requests = streamRequestMap[indexNumber];
            if (null == requests)
            {
                return null;
            }

            foreach (StreamRequest request in requests)
            {
                if (!request.isRequestorBlocked)
                {
                    return request.requestorPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the requestor of the earliest request, whether held or not.
        /// </summary>
        private string GetFirstFileRequestorToAnnounce(long indexNumber)
        {
            if (!streamRequestMap.ContainsKey(indexNumber))
            {
                return null;
            }

            var requests = streamRequestMap[indexNumber];
            if (null == requests || requests.Count == 0)
            {
                return null;
            }

            return requests[0].requestorPath;
        }

        private void DownloadSucceeded(long indexNumber, string path)
        {
            // The requestor is read before CompleteRequestsForIndex removes the list. For example,
            // with one held request and one background request, the held one is completed, the
            // background one gets no pipe call, and its requestor sees a Completed notice. For PE
            // files, or when every request was held, the notice is hidden instead.
            T.Self.LogStreamingRequest("Successfully downloaded {0}", path);

            // Delivery happens before the requests are completed, so a process released below
            // finds the file already delivered.
            T.Self.DeliverOfflineFile(offlineFileMap[indexNumber], false);

            // Later requests for this index then count as irrelevant and are completed at once.
            downloadedFiles.Add(indexNumber);

            string requestorToAnnounce = GetReleasedFileRequestorToAnnounce(indexNumber);
            CompleteRequestsForIndex(indexNumber, CompleteStreamRequest);

            if (requestorToAnnounce != null && !IsPeFile(path))
            {
                notifier.AnnounceStreaming(path,
                    requestorToAnnounce,
                    StreamingAnnounceType.Completed);
            }
            else
            {
                notifier.HideStreamingAnnouncement(path);
            }
        }

        private void DownloadFailed(long indexNumber, string path, ServerError status)
        {
            // A failed download is not added to downloadedFiles, so a later open of the file can
            // start the download again.
            T.Self.LogStreamingRequest("Downloading file (index: {0} path: {1}) failed with status {2}", 
                indexNumber, path, status);

            string requestorToAnnounce = GetFirstFileRequestorToAnnounce(indexNumber);
            CompleteRequestsForIndex(indexNumber, FailStreamRequest);

            if (requestorToAnnounce != null)
            {
                notifier.AnnounceStreaming(path,
                    requestorToAnnounce,
                    StreamingAnnounceType.Discontinue);
            }
        }

        private void CompleteRequestsForIndex(long indexNumber, Action<StreamRequest> action)
        {
            // The list is removed before the action runs, so each request here is answered once
            // and the map no longer holds any of them.
            List<StreamRequest> requests = RemoveStreamRequestsFromMap(indexNumber);
            foreach (StreamRequest request in requests)
            {
                action(request);
            }
        }

        #endregion OnDownloadComplete Callback

        #region File Manifest

        private void LoadStreamingManifest()
        {
            // With no manifest file the worker is not streaming: manifest stays null and the index
            // maps stay empty.
            string path = paths.GetPath(SpecialPath.StreamingManifestPath);

            if (!win32FileSystem.FileExists(path))
            {
                logger.Debug("No streaming manifest.");
                return;
            }

            manifest = T.Self.ReadManifest(path);
            BuildIndexMaps();
        }

        private void BuildIndexMaps()
        {
            // The path keys ignore case, so if two nodes' paths differ only in case, the later one
            // overwrites the earlier.
            offlineFileMap = T.Self.DeserializeOfflineFileMap(manifest);

            // Build a map from path to index number for faster priority 
            // boost handling.
            foreach (long indexNumber in offlineFileMap.Keys)
            {
                string path = offlineFileMap[indexNumber].Path;
                streamingPathToIndexNumber[path] = indexNumber;
            }
        }

        #endregion File Manifest

        private IAgent Agent()
        {
            // Fetched anew on every call.
            return T.Self.GetAgent();
        }

        private const int CleaningLoopOnceIntervalMs = 1000;

        private readonly ILogger logger = LogFactory.GetLogger(typeof(StreamRequestWorker));
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();

        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private INotifier notifier = T.Self.GetSafeNotifier();
        private IPathLore paths = T.Self.GetPathLore();
        private IConfiguration config = T.Self.GetConfiguration();

        /// <summary>
        /// Runs CleaningLoopOnce; set to null by Abort.
        /// </summary>
        private IWorkerThread streamingTimeoutWorker;

        private IThread thread;

        /// <summary>
        /// a map from offline file index numbers to the stream requests).
        /// </summary>
        protected Dictionary<long, List<StreamRequest>> streamRequestMap = new Dictionary<long, List<StreamRequest>>();

        /// <summary>
        /// Holds the agent's progress tokens per index; entries are removed on completion and read
        /// by StreamRequestToStreamingItem.
        /// </summary>
        private Dictionary<long, IProgressToken> fileProgress = new Dictionary<long, IProgressToken>();

        private IStreamRequestPipe streamPipe;

        /// <summary>
        /// Maps logical manifest paths into the streaming area; StreamingDownloadArea builds its
        /// translator with the same prefix.
        /// </summary>
        private IPathTranslator streamingPathTranslator = T.Self.CreateSkeletonPathTranslator("StreamingArea\\");

        /// <summary>
        /// Maps each index number to its manifest node. BuildIndexMaps replaces it and
        /// FinishStreaming sets it to null.
        /// </summary>
        private Dictionary<long, ManifestNode> offlineFileMap = new Dictionary<long, ManifestNode>();

        // Map from path to index number.
        private Dictionary<string, long> streamingPathToIndexNumber =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Files that are already downloaded.
        private HashSet<long> downloadedFiles = new HashSet<long>();

        // Files that are currently being downloaded
        private HashSet<long> downloadsInProgress = new HashSet<long>();

        /// <summary>
        /// Guards the maps and sets shared by the loop thread, the cleaning worker and the download
        /// callback.
        /// </summary>
        private object workerLock = new object();

        /// <summary>
        /// Volatile, so reads of NeedsStreaming outside the lock see the null written by
        /// FinishStreaming.
        /// </summary>
        private volatile IManifest manifest;

        /// <summary>
        /// Volatile; set by AbortStreamLoop and read by StreamLoop on its own thread.
        /// </summary>
        private volatile bool stopped;

        private HashSet<string> xpExtensions;
        private HashSet<string> win7Extensions;

        private HashSet<string> peExtensions;
        private HashSet<string> noBlockFileExtensions;

        /// <summary>
        /// The last constructed instance, returned by Get.
        /// </summary>
        private static IStreamRequestWorker the;

        #region streaming timeout implementation

        /// <summary>
        /// Cancels requests for process that are too old, e.g. Agent probably disconnected, and requests are old.
        /// Windows explorer and other Windows OS processes will be stuck until <see cref="StreamingRequestTimeoutSeconds"/> seconds passed 
        /// since the request arrived in the service. To release the stuck Windows explorer process, we fail the request.
        /// </summary>
        public void CleaningLoopOnce()
        {
            // Runs about once a second on the worker thread; it takes the same lock as the loop
            // and the callback.
            logger.VerboseFormat("Cleaning loop start");

            using (T.Self.CreateSynchronizer(workerLock))
            {
                ReleaseAllTimeoutPipes();
            }
        }

        private void ReleaseAllTimeoutPipes()
        {
            foreach (var key in streamRequestMap.Keys)
            {
                CancelAllTimeoutsRequests(key);
            }
        }

        private void CancelAllTimeoutsRequests(long indexNumber)
        {
            var requests = streamRequestMap[indexNumber];

            LogCancelAllTimeoutsStreamingRequests(indexNumber);

            foreach (StreamRequest request in requests)
            {
                // Only held requests can time out, since requests that are not held were answered
                // when they arrived. A timed-out request stays in the map, and its later
                // completion sends nothing to the driver.
                if (request.isRequestorBlocked && StreamingDownloadTimeout(request))
                {
                    LogStreamingDownloadTimeout(indexNumber);
                    SafeFailStreamRequest(request);
                }
            }
        }

        private bool StreamingDownloadTimeout(StreamRequest request)
        {
            // For example, with a 30 s timeout and a request held at time t, the pass at t+30 s
            // fails it, because the comparison is less-or-equal.
            return TimeSpan.FromSeconds(StreamingRequestTimeoutSeconds) <= T.Self.UtcNow() - request.blockedTime;
        }

        #endregion streaming timeout implementation

        #region Logging

        private void DeleteDriverStreamingValue()
        {
            // Opens the driver service's registry key under HKEY_LOCAL_MACHINE with all-access
            // rights and deletes the streaming-mode value; this runs whenever the driver leaves
            // streaming mode.
            using (var registyKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                                                         "SYSTEM\\CurrentControlSet\\Services\\Mirage",
                                                         Win32Defs.RegSAM.AllAccess)) // full read-win rights 
            {
                registyKey.DeleteValue("StreamingModeBlock");
            }
        }


        private void LogCancelProcessStreamingRequest(long indexNumber)
        {
            LogStreamingRequestNullSafe(indexNumber, "Cancelling streaming request");
        }

        private void LogFailPendingStreamingRequest(long indexNumber)
        {
            LogStreamingRequestNullSafe(
                indexNumber,
                "Cancelling streaming request (probably due to service shut down)");
        }

        private void LogCancelAllTimeoutsStreamingRequests(long indexNumber)
        {
            LogStreamingRequestNullSafe(indexNumber, "Verifying timeout of process' streaming requests");
        }

        private void LogStreamingDownloadTimeout(long indexNumber)
        {
            LogStreamingRequestNullSafe(indexNumber, "Request was timed-out");
        }

        private void LogStreamingRequestNullSafe(long indexNumber, string messageFormat)
        {
            // Appends the index placeholder, giving for example "Request was timed-out for index:
            // 42 path: ...". A warning without a path is logged instead when offlineFileMap is
            // null after FinishStreaming or lacks the index.
            string messageFormatWithIndex = messageFormat + " for index: {0}";

            if (null == offlineFileMap || !offlineFileMap.ContainsKey(indexNumber))
            {
                logger.WarnFormat(messageFormatWithIndex + ", no path",
                    indexNumber);
                return;
            }

            T.Self.LogStreamingRequest(messageFormatWithIndex + " path: {1}",
                indexNumber,
                offlineFileMap[indexNumber].Path);
        }

        #endregion Logging
    }
}
