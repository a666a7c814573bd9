/*
 * Drives one image download on the agent through a fixed sequence of phases. The requested
 * manifest is processed into a work manifest on the agent file system. Part of it may be fetched
 * from branch peers, and the rest is uploaded to the server, which then streams file data back
 * through the data-handler methods. Download stores the transaction state and queues
 * PrepareAndSendDedupManifest, which continues into the peer path (ending in
 * OnPeerCommunicationCompleted) or straight to StartDownloadFromServer; the server's answer to
 * that arrives in OnPrepareResponse. Meanwhile DownloadFile serves urgent single-file requests,
 * routed by the current phase and tracked in singleFileDownloads, and what they fetch is pruned
 * from the work manifest at each phase border. Every path ends in OnComplete, which runs once and
 * hands off to FinishOnComplete to settle pending callbacks and report the final status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Agent.Streaming;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Net;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Dedup;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Serves as response handler, data handler and prepare handler for the two request ids it
    /// registers, and as the controller that urgent single-file requests are sent to while a
    /// download runs.
    /// </summary>
    public class DownloadController : IDownloadController, IDataResponseHandler, IResponseHandler, IPrepareHandler
    {
        #region nested

        /// <summary>
        /// An urgent single-file request received during Init or a border phase.
        /// EmptyDelayedUrgentTasks replays it through DownloadFile once a phase that can serve it
        /// begins, and CallUrgentFilesCallbacks fails it if the download ends first.
        /// </summary>
        private class DelayedUrgentTask
        {
            public readonly FileEntry node;
            public readonly DownloadFileCompletion callback;

            public DelayedUrgentTask(FileEntry node, DownloadFileCompletion callback)
            {
                this.node= node;
                this.callback= callback;
            }
        }

        /// <summary>
        /// Copies the totals and unique id out of a write manifest once, so the peer and server
        /// start paths and the sub-transaction bookkeeping work from fixed numbers rather than from
        /// the manifest object.
        /// </summary>
        private class ManifestHeader
        {
            private readonly ulong totalFileSize;
            private readonly uint totalDataCount;
            private readonly uint totalFileCount;
            private readonly Signature manifestId;

            private ManifestHeader(ulong totalFileSize, uint totalDataCount, uint totalFileCount, Signature manifestId)
            {
                this.totalFileSize= totalFileSize;
                this.totalDataCount= totalDataCount;
                this.totalFileCount= totalFileCount;
                this.manifestId= manifestId;
            }

            public ManifestHeader(IStreamingWriteManifest reducedManifest)
                : this(reducedManifest.TotalFileSize, reducedManifest.TotalDataCount,
                    reducedManifest.TotalFileCount, reducedManifest.UniqueId)
            { }

            public ulong TotalFileSize
            {
                get { return this.totalFileSize; }
            }

            public uint TotalDataCount
            {
                get { return this.totalDataCount; }
            }

            public uint TotalFileCount
            {
                get { return this.totalFileCount; }
            }

            public Signature ManifestId
            {
                get { return this.manifestId; }
            }
        }

        /// <summary>
        /// Phases in the order a download passes through them. The two border phases are the
        /// windows in which outstanding on-demand downloads are awaited and the work manifest is
        /// pruned; during them, and during Init, DownloadFile queues requests instead of
        /// dispatching them.
        /// </summary>
        private enum Phase
        {
            Init = 0,
            ManifestProcessing = 1,
            ManifestProcessingPeerDownloadBorder = 2,
            PeerDownload = 3,
            PeerDownloadServerDownloadBorder = 4,
            ServerDownload = 5,
        }

        #endregion

        #region const

        private static readonly ILogger logger= LogFactory.GetLogger(typeof(DownloadController));
        private static readonly StatManager<CounterNames> statMgr= StatManager<CounterNames>.Instance;

        /// <summary>
        /// Manifest file names on the agent file system: the processed work manifest (FileRestore
        /// uses its own name), the manifest reduced by peer deliveries, and the BI-filtered subset
        /// sent to peers.
        /// </summary>
        private const string ProcessedManifestPath= "download.man";
        private const string ReducedManifestPath= "downloadReduced.man";
        private const string FileRestoreManifestPath= "fileRestoreDownload.man";
        private const string BiFilteredFilesManifestPath="biFilteredFiles.man";
        /// <summary>
        /// Appended to the current work manifest path when pruning. For example, download.man
        /// becomes download.man.prune after manifest processing, and that path then becomes
        /// download.man.prune.prune2 after the peer phase.
        /// </summary>
        private const string FirstPruneSuffix = ".prune";
        private const string SecondPruneSuffix = ".prune2";

        #endregion

        #region fields

            #region Transaction fields

            /// <summary>
            /// Main request id: registered as response handler, and used for the manifest upload,
            /// the bulk server download, server-phase urgent files and the final confirmation.
            /// </summary>
            private long requestId= 0;
            /// <summary>
            /// Second registered request id, used for out-of-band single-file data requests; its
            /// transmission is closed separately at each pruning border.
            /// </summary>
            private long onDemandsRequestId= 0;
            private long contextId= 0;
            private IStreamingManifest requestedManifest= null;
            private IFileCreator writeableFileSystem= null;
            private readonly IStagingArea stagingArea= null;
            /// <summary>
            /// Receives the final status, either from FinishOnComplete or, when there is no server
            /// channel, directly from Download.
            /// </summary>
            private System.Action<ServerError> completionCallback= null;
            /// <summary>
            /// Called by InvokeEntryCallbacks for every entry reported as done, before any waiting
            /// single-file callback.
            /// </summary>
            private DownloadControllerItemCompletion itemCallback= null;

            #endregion

            #region Read-only resources

            private readonly IRequestHandlerEnvironment environment= null;
            private readonly IRemoteServerChannel remoteServer= null;
            /// <summary>
            /// Pending single-file requests keyed by path. The object is also the monitor that
            /// WaitForOnDemandCompletionAndMovePhase waits on; every removal pulses it, so it must
            /// be locked when entries are removed.
            /// </summary>
            private readonly IDictionary<string, DownloadFileCompletion> singleFileDownloads= null;
            /// <summary>
            /// Per-signature progress of files currently being streamed, maintained by
            /// GetSingleFileToken.
            /// </summary>
            private readonly SyncDictionary<Signature, IPrivateProgressToken> openFilesProgress= null;
            private readonly ILocalStore localStore= null;

            #endregion

            #region Resources

            /// <summary>
            /// Dedup groups requested on demand during manifest processing. They are pruned from
            /// the work manifest after that phase and are also checked so that a path is not
            /// requested twice.
            /// </summary>
            private readonly List<CreateCopyInfo> demandedDedups= new List<CreateCopyInfo>();
            /// <summary>
            /// Data signatures requested on demand during the peer phase; they are pruned from the
            /// reduced manifest before the server download.
            /// </summary>
            private readonly List<Signature> demandedSigsDuringP2P = new List<Signature>();
            /// <summary>
            /// Urgent requests held back during Init and border phases; locked on itself.
            /// </summary>
            private readonly Queue<DelayedUrgentTask> delayedUrgentsTasks= new Queue<DelayedUrgentTask>();
            /// <summary>
            /// Taken around every write of currentPhase and around the dispatch in DownloadFile, so
            /// a phase change and the routing of a request do not interleave.
            /// </summary>
            private readonly object phaseLock= new object();
            /// <summary>
            /// Lets the body of OnComplete run once; other paths check WasCalled to stop once
            /// completion has begun on another thread.
            /// </summary>
            private readonly OneTimeCounter completionOneTimeCounter;
            /// <summary>
            /// Shared with manifest preprocessing and processing; StopRunningTasks waits on it
            /// before completion proceeds.
            /// </summary>
            private readonly IStoppableQueueStatus stopStatus;
            /// <summary>
            /// Volatile because WaitForOnDemandCompletionAndMovePhase reads it in its loop
            /// condition outside phaseLock.
            /// </summary>
            private volatile Phase currentPhase= Phase.Init;

            #endregion

            #region Operational stuff

            private ImageInfo imageInfo= null;
            /// <summary>
            /// Path of the manifest that currently describes what remains to download. Each pruning
            /// or reduction step replaces it, and the peer and server start paths read it.
            /// </summary>
            private string workManifestPath= null;
            private IPrivateProgressToken progressToken= null;
            /// <summary>
            /// Current data handler: the out-of-band one while on-demand files are fetched before
            /// the bulk transfer, then the one created in OnPrepareResponse. XmitComplete clears
            /// it, which lets a later out-of-band request build a new one.
            /// </summary>
            private IDataHandler fileStreamingHandler= null;
            private IFileConstructor fileConstructor= null;
            /// <summary>
            /// Created together with the manifest-processing out-of-band handler; receives the
            /// dedup copy information for each path fetched out of band in that phase.
            /// </summary>
            private IOnDemandFileConstructor onDemandFc= null;
            /// <summary>
            /// Set only for Win7Migration, where it is also the internal dedup dictionary;
            /// DownloadFileOutOfBand asks it to split out the dedup group for a requested path.
            /// </summary>
            private StreamingInternalDedupDictionary streamingInternalDedupDictionary= null;
            IFileStream downloadManifestStream= null;
            IStatefulDedupIndex dedupIndex= null;
            IMetaDataCache metaDataCache= null;
            /// <summary>
            /// Requested and post-processing byte totals, added to the statistics on a successful
            /// completion that is confirmed with the server.
            /// </summary>
            ulong dataSizeBeforeDedup;
            ulong dataSizeAfterDedup;
            /// <summary>
            /// Records per-image sub-transaction results and the signatures already received from
            /// peers; FilterDownloadedFiles uses those signatures to drop data from the reduced
            /// manifest.
            /// </summary>
            private readonly IBranchReflectorSubtransactionKeeper subtransactionKeeper= null;
            private IProgressCounters progress= null;
            /// <summary>
            /// Set by InvokeEntryCallbacks on an encryption failure, and replaces whatever status
            /// OnComplete later receives.
            /// </summary>
            private ServerError errorOverride;
            private readonly INetEnvironment netEnvironment= null;
            /// <summary>
            /// True when the request is not urgent. The peer manager is then allowed to retry, and
            /// retry or no-fallback statuses end the download instead of falling back to the
            /// server.
            /// </summary>
            private bool initiateRetries= false;
            #endregion

        #endregion

        #region ctors

        /// <summary>
        /// Only stores dependencies and creates the empty tracking collections; no work starts
        /// until Download is called.
        /// </summary>
        public DownloadController(IFileCreator writeableFileSystem, IStagingArea stagingArea, ILocalStore localStore,
            IRequestHandlerEnvironment environment, IRemoteServerChannel remoteServer, INetEnvironment netEnvironment,
            IBranchReflectorSubtransactionKeeper transactionKeeper)
        {
            this.writeableFileSystem= writeableFileSystem;
            this.stagingArea= stagingArea;
            this.localStore= localStore;
            this.environment= environment;
            this.remoteServer= remoteServer;
            this.netEnvironment= netEnvironment;
            this.subtransactionKeeper= transactionKeeper;
            // Path keys compare case-insensitively, in line with the case-insensitive path checks
            // in DownloadFileOutOfBand.
            this.singleFileDownloads= new SyncDictionary<string, DownloadFileCompletion>(StringComparer.OrdinalIgnoreCase);
            this.openFilesProgress= new SyncDictionary<Signature, IPrivateProgressToken>();
            this.stopStatus= new StoppableQueueStatus();
            this.completionOneTimeCounter = new OneTimeCounter();
        }

        #endregion

        #region public methods

        #region IDownloadController

        /// <summary>
        /// Routes an urgent single-file request by phase while holding phaseLock, so the phase
        /// cannot move between the check and the dispatch. During manifest processing the file is
        /// fetched out of band; during the peer phase its data is requested from the server
        /// alongside the peers; during the server phase it is boosted on the main request id. In
        /// Init or a border phase the request is queued.
        /// </summary>
        public IProgressToken DownloadFile(FileEntry node, DownloadFileCompletion callback)
        {
            IProgressToken result;
            lock(this.phaseLock)
            {
                Phase curPhase= this.currentPhase;
                switch(curPhase)
                {
                    case Phase.Init:

                    case Phase.ManifestProcessingPeerDownloadBorder:

                    case Phase.PeerDownloadServerDownloadBorder:

                        lock(this.delayedUrgentsTasks)
                        {
                            this.delayedUrgentsTasks.Enqueue(new DelayedUrgentTask(node, callback));
                            logger.TraceFormat("Urgent download file request for {0} delayed. Controller in {1} phase.",
                                node.Path, this.currentPhase);
                        }
                        break;

                    case Phase.ManifestProcessing:
                        DownloadFileOutOfBand(node, callback);
                        break;

                    case Phase.PeerDownload:
                        DownloadFileOutOfBandP2P(node, callback);
                        break;

                    case Phase.ServerDownload:
                        ExecuteServerDownloadFileBoost(node, callback);
                        break;
                }

                // Never null here, because isLast is false. On the first call for a signature this
                // creates the per-file entry at zero bytes, which block progress later fills.
                result= GetSingleFileToken(node.DataSignature, node.Size, 0, false);
            }
            return result;
        }

        /// <summary>
        /// Number of single-file requests that have not yet been reported through a callback.
        /// </summary>
        public int ConcurrentOnDemandDownloadCounter
        {
            get { return this.singleFileDownloads.Count; }
        }

        #endregion

        /// <summary>
        /// Stores the request state, resets the phase to Init, prepares the sub-transaction keeper
        /// and registers this object for both request ids. It then queues
        /// PrepareAndSendDedupManifest on a worker thread, so it returns before any manifest work
        /// is done.
        /// </summary>
        public void Download(long requestId, long onDemandsRequestId, DownloadParametersPackage downloadParams,
            IPrivateProgressToken progressToken, DownloadControllerItemCompletion itemCallback, System.Action<ServerError> completionCallback)
        {
            this.requestId= requestId;
            this.onDemandsRequestId= onDemandsRequestId;

            this.itemCallback= itemCallback;
            this.completionCallback= completionCallback;

            this.requestedManifest= downloadParams.Manifest;
            // An urgent download does not let peers retry; see ShouldReturnRetry and
            // NoFallbackToServer.
            this.initiateRetries= !downloadParams.Urgent;
            this.imageInfo= downloadParams.ImageInfo;
            this.contextId= downloadParams.ContextId;
            this.progressToken= progressToken;
            this.progressToken.ActiveHandler= this;
            // FileRestore writes its processed manifest to a separate file name; every other image
            // type uses download.man.
            this.workManifestPath = (this.imageInfo.ImageType == ImageType.FileRestore) ? FileRestoreManifestPath : ProcessedManifestPath;
            lock (this.phaseLock)
            {
                this.currentPhase = Phase.Init;
            }

            // When the keeper cannot start a new sub-transaction and there is data to download,
            // the existing one is closed first. If it is still InProgress it is marked
            // InconsistentReflectorState; it is then saved to the server, and initialization is
            // tried again. With a zero data count, a failed initialization is left as it is.
            if (!this.subtransactionKeeper.InitializeKeeper(this.imageInfo.ImageType, this.imageInfo.ImageIdentifier,
                    DateTime.UtcNow, this.requestedManifest.TotalDataCount, (long) this.requestedManifest.TotalFileSize) &&
                this.requestedManifest.TotalDataCount > 0)
            {
                if (this.subtransactionKeeper.Status == ServerError.InProgress)
                {
                    logger.WarnFormat("Inconsistent reflector sub-transaction detected.");
                    this.subtransactionKeeper.StoreResults(
                        ServerError.InconsistentReflectorState, 0, 0);
                }
                this.subtransactionKeeper.SaveBranchReflectorSubTransaction(this.remoteServer);
                this.subtransactionKeeper.InitializeKeeper(this.imageInfo.ImageType, this.imageInfo.ImageIdentifier,
                    DateTime.UtcNow, this.requestedManifest.TotalDataCount, (long) this.requestedManifest.TotalFileSize);
            }

            // Without a server channel the completion callback gets NetworkError directly;
            // OnComplete is not used, as nothing has been registered yet.
            if (this.remoteServer == null)
            {
                logger.ErrorFormat("Error processing DownloadFile request, disconnected from server.");
                try
                {
                    this.completionCallback(ServerError.NetworkError);
                }
                catch (Exception ex)
                {
                    logger.Warn("Unhandled error during calback invocation", ex);
                }
            }
            else
            {
                // If registration of either id fails, the call ends here with no further work and
                // no callback.
                if (!this.environment.RegisterResponseHandler(this.requestId, this))
                {
                    return;
                }

                if (!this.environment.RegisterResponseHandler(this.onDemandsRequestId, this))
                {
                    return;    
                }
                ThreadUtils.QueueWorkItem(this.PrepareAndSendDedupManifest);
            }
        }

        /// <summary>
        /// Runs on a worker thread. It builds the processed work manifest, waits out on-demand
        /// downloads at the first border and prunes what they fetched, then chooses the peer or
        /// server path. Any unexpected non-fatal exception ends the download with InternalError.
        /// </summary>
        private void PrepareAndSendDedupManifest()
        {
            try
            {
                IInternalDedupDictionary internalDedupDictionary;

                // Win7Migration uses a streaming dedup dictionary, kept in a field for out-of-band
                // splitting, and wraps the target file system in SingleWriteFileSystem; other
                // types use an in-memory dictionary.
                if (this.imageInfo.ImageType == ImageType.Win7Migration)
                {
                    this.streamingInternalDedupDictionary= new StreamingInternalDedupDictionary();
                    internalDedupDictionary= this.streamingInternalDedupDictionary;
                    this.writeableFileSystem= new Ralsalia.Agent.FileSystem.SingleWriteFileSystem(this.writeableFileSystem);
                }
                else
                {
                    internalDedupDictionary= new MemoryBasedInternalDedupDictionary();
                }

                // The file constructor reports finished entries through InvokeEntryCallbacks.
                this.fileConstructor= this.environment.CreateFileConstructor(this.writeableFileSystem,
                    this.InvokeEntryCallbacks, internalDedupDictionary);

                IStreamingWriteManifest writeManifest;
                ServerError status;
                string prunedManifestPath;
                OnDemandPruner pruner;
                ManifestHeader reducedManifest;

                // From here on, urgent requests are fetched out of band; requests queued during
                // Init are replayed right away.
                lock (this.phaseLock)
                {
                    this.currentPhase = Phase.ManifestProcessing;
                }
                
                EmptyDelayedUrgentTasks();
                
                try
                {
                    // The write manifest is disposed at the end of the block; writeManifest keeps
                    // the reference so that its totals can be read afterwards.
                    using (IStreamingWriteManifest tmpWriteManifest = new BinaryStreamingWriteManifest(this.environment
                        .AgentFileSystem, this.workManifestPath))
                    {
                        writeManifest= tmpWriteManifest;

                        // Progress, dedup index and metadata cache are fields because peer
                        // callbacks and FinishOnComplete use them after this method returns.
                        this.progress = new AgentProgressCounters(this.progressToken, this.remoteServer, DateTime.MinValue);
                        this.dedupIndex = this.CreateDedupIndex();
                        this.metaDataCache = this.CreateMetaDataCache();
                        status = GetProcessedManifest(internalDedupDictionary, writeManifest);
                        this.progress.ContainerFinalizeCount();
                    }

                    if (!(status.IsSuccess))
                    {
                        logger.WarnFormat("GetProcessedManifest failed with status {0}", status);
                        this.OnComplete(status);
                        return;
                    }

                }
                catch (OperationCanceledException ex)
                {
                    logger.Info("Manifest processing stopped.", ex);
                    this.OnComplete(ServerError.NetworkError);
                    return;
                }
                catch (Exception ex)
                {
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }
                    logger.Error("Manifest processing failed.", ex);
                    this.OnComplete(ServerError.IncorrectManifestData);
                    return;
                }

                // Blocks until every out-of-band file has finished or failed, then moves to the
                // border phase, in which new urgent requests are queued.
                this.WaitForOnDemandCompletionAndMovePhase(Phase.ManifestProcessingPeerDownloadBorder);

                // A failure reported by an out-of-band handler may already have completed the
                // download on another thread.
                if (this.completionOneTimeCounter.WasCalled())
                {
                    logger.DebugFormat("Download has been already terminated by other thread - stopping");
                    return;
                }

                // Ends the out-of-band stream and the on-demand request, then writes a copy of the
                // work manifest without the demanded groups, so the bulk download does not fetch
                // them again.
                if (this.demandedDedups.Count > 0)
                {
                    logger.TraceFormat("Pruning {0} file groups from manifest after manifest processing.",
                        this.demandedDedups.Count);

                    // This clears fileStreamingHandler, so the peer phase can create its own
                    // out-of-band handler.
                    this.XmitComplete(ServerError.Success);
                    this.remoteServer.XmitComplete(this.onDemandsRequestId, ServerError.Success);

                    prunedManifestPath = this.workManifestPath + FirstPruneSuffix;
                    pruner = new OnDemandPruner(this.fileConstructor, this.demandedDedups);
                    writeManifest = this.PruneOnDemandsFromManifest(this.workManifestPath, prunedManifestPath, pruner);
                    this.demandedDedups.Clear();
                    this.workManifestPath = prunedManifestPath;
                }

                // If processing and pruning left no files, the download ends successfully without
                // asking the server to confirm.
                if (writeManifest.TotalFileCount == 0)
                {
                    logger.DebugFormat("No more entries required to download, ending download operation");
                    this.OnComplete(ServerError.Success, completeOnServer: false);
                    return;
                }
                reducedManifest = new ManifestHeader(writeManifest);
                logger.DebugFormat("Determine download source, agent external {0}", this.environment.External);
                // Peers are tried only when they are allowed for this image and there is data to
                // fetch; otherwise the server path records InvalidAgentState as the
                // sub-transaction status.
                if (this.UseBranchPeers() && reducedManifest.TotalDataCount > 0)
                {
                    this.StartCombinedPeersServerDownload(reducedManifest);
                }
                else
                {
                    this.StartDownloadFromServer(ServerError.InvalidAgentState, reducedManifest);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Error processing Download request.", ex);
                this.OnComplete(ServerError.InternalError);
            }
        }

        /// <summary>
        /// Waits on the singleFileDownloads monitor until it is empty, then checks again under
        /// phaseLock before setting the phase. The second check matters because DownloadFile adds
        /// entries while holding phaseLock: once the phase is set with the dictionary empty, no
        /// request routed to the old phase can be added afterwards. If a request got in between the
        /// wait and the check, the loop waits again.
        /// </summary>
        private void WaitForOnDemandCompletionAndMovePhase(Phase nextPhase)
        {
            do
            {
                IDictionary<string, DownloadFileCompletion> localSingleFileDownloads;
                // The assignment inside the lock statement only names the same dictionary; the
                // lock object is singleFileDownloads itself.
                lock (localSingleFileDownloads= this.singleFileDownloads)
                {
                    while (this.singleFileDownloads.Count > 0)
                    {
                        logger
                            .DebugFormat("Waiting for {0} on demand downloads to complete.",
                                this.singleFileDownloads.Count);
                        Monitor.Wait(this.singleFileDownloads);
                    }
                }

                lock (this.phaseLock)
                {
                    lock (localSingleFileDownloads= this.singleFileDownloads)
                    {
                        if (this.singleFileDownloads.Count == 0)
                        {
                            this.currentPhase = nextPhase;
                        }
                        else
                        {
                            logger.DebugFormat("Still has active on-demand downloads ({0} files), waiting...",
                                this.singleFileDownloads.Count);
                        }
                    }
                }
            } while (this.currentPhase != nextPhase);
        }

        /// <summary>
        /// Reads the source manifest and lets the pruner write the nodes it keeps into a new
        /// manifest at the pruned path. That manifest is returned so its totals can be read.
        /// </summary>
        private IStreamingWriteManifest PruneOnDemandsFromManifest(string sourceManifestPath, string prunedManifestPath, OnDemandPruner pruner)
        {
            IStreamingWriteManifest writeManifest= new BinaryStreamingWriteManifest(this.environment.AgentFileSystem, prunedManifestPath);
            IStreamingManifest manifest = BinaryStreamingManifest.GetBinaryStreamingManifest(this.environment.AgentFileSystem, sourceManifestPath);
            pruner.PruneFromManifest(writeManifest, manifest);
            return writeManifest;
        }

        /// <summary>
        /// Preprocessing yields per-signature priorities, which processing uses when it writes the
        /// work manifest. Encryption and disk-space exceptions become specific statuses; the
        /// disk-space status carries the drive letter and required size for UpdateDiskSpaceError.
        /// </summary>
        private ServerError GetProcessedManifest(IInternalDedupDictionary internalDedupDictionary, IStreamingWriteManifest writeManifest)
        {
            try
            {
                AgentManifestPreprocessing preproc= new AgentManifestPreprocessing(this.stopStatus);
                preproc.PreprocessManifest(this.requestedManifest, this.stagingArea);
                IDictionary<Signature, uint> priorities= preproc.GetPriorities();

                ManifestProcessing manifestprocessing= new AgentManifestProcessing(this.netEnvironment,
                    this.dedupIndex, this.stagingArea,
                    this.metaDataCache,
                    internalDedupDictionary, this.fileConstructor, priorities, this.stopStatus, this.progress);

                return manifestprocessing.GetProcessedManifest(writeManifest, this.requestedManifest);
            }
            catch (CantEncryptFileException ex)
            {
                logger.Error("Failed manifest processing.", ex);
                return ServerError.CannotEncryptFile;
            }
            catch (NotEnoughDiskSpaceException ex)
            {
                return new NotEnoughDiskSpaceError(ex.DriveLetter) { RequiredSize = ex.RequiredSize };
            }
        }

        /// <summary>
        /// FileRestore and MachineStreaming get an empty write-only index; every other type gets an
        /// index built over the local store, the agent file system and the file info cache.
        /// </summary>
        private IStatefulDedupIndex CreateDedupIndex()
        {
            if (this.imageInfo.ImageType == ImageType.FileRestore || 
                this.imageInfo.ImageType == ImageType.MachineStreaming)
            {
                return new EmptyWriteOnlyDedupIndex(this.writeableFileSystem);
            }
            else
            {
                logger.DebugFormat("Initializing manifest-based dedup index for file system [{0}]", this.writeableFileSystem.Id);
                return new ManifestBasedDedupIndex(this.localStore,
                    this.writeableFileSystem,
                    this.environment.AgentFileSystem,
                    this.environment.FileInfoCache);
            }
        }

        /// <summary>
        /// FileRestore and MachineStreaming get a null cache; other types read metadata from the
        /// local store.
        /// </summary>
        private IMetaDataCache CreateMetaDataCache()
        {
            if (this.imageInfo.ImageType == ImageType.FileRestore ||
                this.imageInfo.ImageType == ImageType.MachineStreaming)
            {
                return new NullMetaDataCache();
            }

            logger.DebugFormat("Initializing meta-data cache for file system [{0}]", this.writeableFileSystem.Id);
            return new LocalStoreReadOnlyMetaDataCache(localStore);
        }

        /// <summary>
        /// Peers are used only when the peer cache manager is active, the agent is not External,
        /// and the image type is one of those listed.
        /// </summary>
        private bool UseBranchPeers()
        {
            bool isImageType= this.imageInfo.ImageType == ImageType.Machine ||
                              this.imageInfo.ImageType == ImageType.MachineStreaming ||
                              this.imageInfo.ImageType == ImageType.BI ||
                              this.imageInfo.ImageType == ImageType.Win7Migration ||
                              this.imageInfo.ImageType == ImageType.Drivers ||
                              this.imageInfo.ImageType == ImageType.DriversNToolsCaching ||
                              this.imageInfo.ImageType == ImageType.DeviceProvisioning;

            return this.environment.PeerCacheAgentManager.Active && isImageType && !this.environment.External;
        }

        /// <summary>
        /// Image types whose downloaded files may be cached; the result is passed to
        /// GetDownloadFileCreator for every data handler.
        /// </summary>
        private bool AllowCaching()
        {
            return this.imageInfo.ImageType == ImageType.Machine ||
                   this.imageInfo.ImageType == ImageType.MachineStreaming ||
                   this.imageInfo.ImageType == ImageType.User ||
                   this.imageInfo.ImageType == ImageType.Drivers ||
                   this.imageInfo.ImageType == ImageType.DriversNToolsCaching ||
                   this.imageInfo.ImageType == ImageType.DeviceProvisioning ||
                   this.imageInfo.ImageType == ImageType.BIVerification;
        }

        /// <summary>
        /// Announces the work manifest to the server with PrepareDownload, then uploads it block by
        /// block on the main request id; the server's answer arrives in OnPrepareResponse. Does
        /// nothing once completion has begun.
        /// </summary>
        private void StartDownloadFromServer(ServerError status, ManifestHeader manifestHeader)
        {
            logger.Debug("try to start Downloading from Server");
            if (this.completionOneTimeCounter.WasCalled())
            {
                logger.DebugFormat("Download has been already terminated by other thread");
                return;
            }

            try
            {
                // The status is stored only when the keeper's current sub-transaction is this
                // image.
                this.SaveCurrentOnlyBranchReflectorSubtransaction(status, manifestHeader);
                // The before and after sizes feed the savings statistics in OnComplete.
                this.dataSizeBeforeDedup= this.requestedManifest.TotalFileSize;
                this.dataSizeAfterDedup= manifestHeader.TotalFileSize;
                this.remoteServer.PrepareDownload(this.requestId, this.contextId, this.imageInfo, manifestHeader.ManifestId,
                    manifestHeader.TotalFileCount);
                // This stream stays open until FinishOnComplete closes it.
                this.downloadManifestStream= this.environment.AgentFileSystem.OpenFileRead(new FileProperties()
                {
                    path= this.workManifestPath,
                    type= FileType.PlainData
                });

                TransferStreamInfo streamInfo= new TransferStreamInfo(StreamType.FileData, "DedupManifest",
                    this.downloadManifestStream.Length, Signature.EmptySignature);
                SingleStreamSupplier streamSupplier= new SingleStreamSupplier(
                    new FileStreamAdapter(this.downloadManifestStream, streamInfo), null,
                    this.OnManifestTransferComplete);

                // Only the first block is started here. OnManifestTransferComplete is the stream's
                // completion callback and acts only on failure.
                DataTransferer transferer = new DataTransferer(streamSupplier, this.environment.XmitBlockSize,
                    new ClientToServerXmit(this.remoteServer, this.requestId));
                transferer.BeginTransferNextBlock();
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Error starting download.", ex);
                this.OnComplete(ServerError.InternalError);
            }
        }

        /// <summary>
        /// Stores the results and saves the sub-transaction to the server only when the keeper's
        /// current sub-transaction matches this image type and identifier.
        /// </summary>
        private void SaveCurrentOnlyBranchReflectorSubtransaction(ServerError status, ManifestHeader manifestHeader)
        {
            if (this.subtransactionKeeper.IsCurrentSubtransaction(this.imageInfo.ImageType, this.imageInfo.ImageIdentifier))
            {
                this.subtransactionKeeper.StoreResults(status, manifestHeader.TotalDataCount, (long) manifestHeader.TotalFileSize);
                this.subtransactionKeeper.SaveBranchReflectorSubTransaction(this.remoteServer);
            }
        }

        /// <summary>
        /// Enters PeerDownload, replays queued urgent requests, and asks the peer cache manager for
        /// the files in the work manifest; for BI and Win7Migration this is limited to BI files.
        /// Files arrive through OnFileArrivedFromPeers and the end is reported to
        /// OnPeerCommunicationCompleted. If starting the request throws, the server path is used
        /// instead.
        /// </summary>
        private void StartCombinedPeersServerDownload(ManifestHeader manifestHeader)
        {
            logger.DebugFormat("Trying P2P download, entries: {0}, total size: {1}", manifestHeader.TotalDataCount, manifestHeader.TotalFileSize);
            try
            {
                lock (this.phaseLock)
                {
                    this.currentPhase = Phase.PeerDownload;
                }

                EmptyDelayedUrgentTasks();
                IStreamingManifest reducedManifest= BinaryStreamingManifest.GetBinaryStreamingManifest(this.environment.AgentFileSystem,
                    this.workManifestPath);
                IStreamingManifest reducedBiManifest= reducedManifest;
                if (this.imageInfo.ImageType == ImageType.BI ||
                    this.imageInfo.ImageType == ImageType.Win7Migration)
                {
                    reducedBiManifest= this.CalcBiManifest(reducedManifest);
                }

                this.environment.PeerCacheAgentManager.RequestBaseImage(this.environment.ActiveDeviceId, this.CalcImageInfo(),
                    reducedBiManifest, this.writeableFileSystem, this.initiateRetries,
                    this.OnPeerCommunicationCompleted, this.OnFileArrivedFromPeers);
            }
            catch (Exception ex)
            {
                logger.Warn("Unhandled error during peer communication", ex);
                this.StartDownloadFromServer(ServerError.InvalidAgentState, manifestHeader);
            }
        }

        /// <summary>
        /// Image identity sent to peers. DeviceProvisioning uses an invalid identifier, driver
        /// types keep their own type, and every other type is presented as Machine with its own
        /// identifier.
        /// </summary>
        private ImageInfo CalcImageInfo()
        {
            switch (this.imageInfo.ImageType)
            {
                case ImageType.DeviceProvisioning:
                    return new ImageInfo(ImageIdentifier.InvalidImageIdentifier, this.imageInfo.ImageType);
                case ImageType.Drivers:
                case ImageType.DriversNToolsCaching:
                    return new ImageInfo(this.imageInfo.ImageIdentifier, this.imageInfo.ImageType);
                default:
                    return new ImageInfo(this.imageInfo.ImageIdentifier, ImageType.Machine);
            }
        }

        /// <summary>
        /// Writes the nodes flagged InBi to biFilteredFiles.man and reopens that file for reading.
        /// </summary>
        private IStreamingManifest CalcBiManifest(IEnumerable<ManifestNode> requestManifest)
        {
            using (IEnumerator<ManifestNode> manifestNodes = requestManifest.GetEnumerator())
            {
                using (IStreamingWriteManifest bifilteredFilesSet = this.CreateStreamingWriteManifest(BiFilteredFilesManifestPath))
                {
                    SelectBiFiles(manifestNodes, bifilteredFilesSet);
                    bifilteredFilesSet.FinalizeManifest();
                }
            }
            return this.CreateStreamingManifest(BiFilteredFilesManifestPath);
        }

        private IStreamingManifest CreateStreamingManifest(string manifestPath)
        {
            return BinaryStreamingManifest.GetBinaryStreamingManifest(this.environment.AgentFileSystem, manifestPath);
        }

        private IStreamingWriteManifest CreateStreamingWriteManifest(string manifestPath)
        {
            return new BinaryStreamingWriteManifest(this.environment.AgentFileSystem, manifestPath);
        }

        /// <summary>
        /// Copies the matching nodes in enumeration order, each with its own operation.
        /// </summary>
        private static void SelectBiFiles(IEnumerator<ManifestNode> manifestNodes, IStreamingWriteManifest result)
        {
            while (manifestNodes.MoveNext())
            {
                ManifestNode node = manifestNodes.Current;
                if (node.InBi)
                {
                    result.InsertNode(node, node.Operation);
                }
            }
        }

        /// <summary>
        /// A file delivered by a peer is marked arrived and validated in the main file constructor
        /// and counted in progress. Its signature is recorded, so FilterDownloadedFiles drops its
        /// data from the server request.
        /// </summary>
        private void OnFileArrivedFromPeers(string path, Signature signature, long size)
        {
            FileProperties path1 = new FileProperties() { path = path, signature = signature, size = size };
            this.fileConstructor.HandleDataPartArrived(path1);
            this.fileConstructor.MarkDataPartValidated(path1);
            this.progress.UpdateContainerCounter(size, DateTime.UtcNow);
            this.subtransactionKeeper.StoreFileSignature(signature);
        }

        /// <summary>
        /// Decides what follows the peer phase. A retry status on a non-urgent request ends the
        /// download with that status unless the manager releases it to the server. A configured
        /// no-fallback ends it with a branch reflector status the desktop client accepts. Otherwise
        /// the manifest is reduced by the data peers delivered, on-demand signatures are pruned at
        /// the second border, and the server download starts with the remaining entries.
        /// </summary>
        private void OnPeerCommunicationCompleted(ServerError status)
        {
            ManifestHeader reducedManifestHeader;
            logger.DebugFormat("Finished P2P communication with status {0}", status);

            try
            {
                this.progress.ContainerFinalizeCount();
                logger.TraceFormat("InitiateRetries: {0},  ProceedToServer: {1}", initiateRetries, this.environment.PeerCacheAgentManager.ProceedToServer);
                if (this.ShouldReturnRetry(status, this.environment.PeerCacheAgentManager))
                {
                    this.OnComplete(status);
                    return;
                }
                if (this.NoFallbackToServer(status, this.environment.PeerCacheAgentManager))
                {
                    this.remoteServer.NotifyWaitingForBranchReflector(this.requestId);
                    ServerError resultStatus= GetDesktopFriendlyBrStatus(status);
                    logger.TraceFormat("Updating return status: {0} -> {1}", status, resultStatus);
                    this.OnComplete(resultStatus);
                    return;
                }

                logger.Trace("Download proceeds to server.");

                IStreamingManifest reducedManifest= BinaryStreamingManifest.GetBinaryStreamingManifest(this.environment.AgentFileSystem,
                    this.workManifestPath);
                // Entries whose data signature was stored on peer arrival keep only their non-data
                // content.
                IStreamingWriteManifest writeManifest= this.CalcReducedManifest(reducedManifest, ReducedManifestPath);
                string prunedManifestPath = ReducedManifestPath;

                // Same border handling as after manifest processing: new urgent requests are
                // queued until the server download starts.
                this.WaitForOnDemandCompletionAndMovePhase(Phase.PeerDownloadServerDownloadBorder);

                if (this.completionOneTimeCounter.WasCalled())
                {
                    logger.DebugFormat("Download has been already terminated by other thread - stopping");
                    return;
                }

                if (this.demandedSigsDuringP2P.Count > 0)
                {
                    logger.TraceFormat("Pruning {0} signatures from manifest after p2p.",
                        this.demandedSigsDuringP2P.Count);

                    this.XmitComplete(ServerError.Success);
                    this.remoteServer.XmitComplete(this.onDemandsRequestId, ServerError.Success);

                    // Prunes from the reduced manifest, not from the work manifest, so data
                    // delivered by peers stays excluded.
                    string pruneManifestPath = this.workManifestPath + SecondPruneSuffix;
                    OnDemandPruner pruner = new OnDemandPruner(null, this.demandedSigsDuringP2P);
                    writeManifest = this.PruneOnDemandsFromManifest(ReducedManifestPath, pruneManifestPath, pruner);
                    prunedManifestPath = pruneManifestPath;

                    this.demandedSigsDuringP2P.Clear();
                }

                reducedManifestHeader= new ManifestHeader(writeManifest);

                // A fully successful peer download stores its results; the server is still asked
                // for the rest of the entries, such as the metadata of files that came from peers.
                if (status.ErrorCode == ServerError.Code.Success)
                {
                    this.subtransactionKeeper.StoreResults(status, reducedManifestHeader.TotalDataCount, (long) reducedManifestHeader.TotalFileSize);
                }
                // The server request switches to the reduced or pruned manifest.
                this.workManifestPath = prunedManifestPath;
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Unhandled error on P2P download completion", ex);
                this.OnComplete(ServerError.InternalError);
                return;
            }
            // The peer status is passed on, so the sub-transaction records it if it is the current
            // one.
            this.StartDownloadFromServer(status, reducedManifestHeader);            
        }

        /// <summary>
        /// Maps a peer status to the few statuses the desktop client accepts. For example,
        /// RejectedContainer and FileNotFound both become BranchReflectorNotAvailable, and any code
        /// not listed becomes BranchReflectorCaching.
        /// </summary>
        private static ServerError GetDesktopFriendlyBrStatus(ServerError status)
        {
            switch (status.ErrorCode)
            {
                //Later on the desktop client will only accept cache-miss, cache-hit or none-responsive,
                //otherwise it will return an error message to the user.
                //It won't handle statuses like "Failed to commit client changes". 
                case ServerError.Code.BranchReflectorRetry:
                    return ServerError.BranchReflectorBusy;

                case ServerError.Code.RejectedContainer:
                case ServerError.Code.FileNotFound:
                    return ServerError.BranchReflectorNotAvailable;

                default:
                    return ServerError.BranchReflectorCaching;
            }
        }

        /// <summary>
        /// True only for a branch reflector retry status on a non-urgent request that the manager
        /// has not released to the server.
        /// </summary>
        private bool ShouldReturnRetry(ServerError status, IPeerCacheAgentManager peerCacheAgentManager)
        {
            bool result= status.IsBranchReflectorRetryStatus && initiateRetries && !peerCacheAgentManager.ProceedToServer;
            return result;
        }

        /// <summary>
        /// A successful status, an urgent request, or a release to the server always falls back to
        /// the server. Otherwise the branchPeersNoFallbackToServer setting decides, and it defaults
        /// to false.
        /// </summary>
        private bool NoFallbackToServer(ServerError status, IPeerCacheAgentManager peerCacheAgentManager)
        {
            if(status.IsSuccess || !initiateRetries || peerCacheAgentManager.ProceedToServer)
            {
                return false;
            }
            return ConfigEnvironment.GetConfigBool("branchPeersNoFallbackToServer", false);
        }

        /// <summary>
        /// Writes a filtered copy of the manifest to outputPath and returns the finalized write
        /// manifest so its totals can be read.
        /// </summary>
        private IStreamingWriteManifest CalcReducedManifest(IEnumerable<ManifestNode> manifest, string outputPath)
        {
            IStreamingWriteManifest writeManifest;
            using (var nodes= manifest.GetEnumerator())
            {
                using (BinaryStreamingWriteManifest reducedManifest = new BinaryStreamingWriteManifest(this.environment.AgentFileSystem, outputPath))
                {
                    writeManifest= reducedManifest;
                    this.FilterDownloadedFiles(nodes, reducedManifest);
                    reducedManifest.FinalizeManifest();
                }
            }
            return writeManifest;
        }

        /// <summary>
        /// Nodes that are neither files nor content data are copied unchanged. For other entries
        /// whose data signature was already received from peers, only the Data bit is cleared from
        /// the content flags, so Data plus metadata becomes metadata only. All remaining entries
        /// are copied as they are.
        /// </summary>
        private void FilterDownloadedFiles(IEnumerator<ManifestNode> nodes, IStreamingWriteManifest reducedManifest)
        {
            while (nodes.MoveNext())
            {
                ManifestNode current = nodes.Current;
                if ((current.Type != EntryType.File) && !current.IsContentData())
                {
                    reducedManifest.InsertNode(current, current.Operation);
                    continue;
                }
                FileEntry fe= (FileEntry) current;
                if (this.subtransactionKeeper.IsSignatureStored(fe.DataSignature))
                {
                    reducedManifest.InsertNode(fe, fe.Operation,
                        (ManifestContent) ((byte) (fe.Content & ~ManifestContent.Data)));
                }
                else
                {
                    reducedManifest.InsertNode(fe, fe.Operation);
                }
            }
        }

        /// <summary>
        /// Server phase: the file is boosted in the running stream, and the server is asked for it
        /// on the main request id.
        /// </summary>
        private void ExecuteServerDownloadFileBoost(FileEntry node, DownloadFileCompletion callback)
        {
            ExecuteDownloadFile(node.Path, callback, this.fileConstructor,
                () => this.remoteServer.DownloadFile(this.requestId, node.DataSignature, node.MetaSignature));
        }

        /// <summary>
        /// Shared by the three dispatch paths. A path that is already pending is not requested
        /// again, and the new callback is not registered. The entry is added before the arrival
        /// check, so InvokeEntryCallbacks, called at once when fc already has the file, finds it
        /// and reports Success. Otherwise the file is boosted in the current data handler and
        /// serverAction runs on a worker. If serverAction throws, the boost is undone, the entry
        /// removed and the callback given NetworkError.
        /// </summary>
        private void ExecuteDownloadFile(string path, DownloadFileCompletion callback, IFileConstructor fc, Action serverAction)
        {
            if (this.singleFileDownloads.ContainsKey(path))
            {
                logger.WarnFormat("DownloadFile already requested for path {0}.", path);
                return;
            }
            this.singleFileDownloads.Add(path, callback);

            if (fc.HasArrived(new FileProperties() { path = path, type = FileType.PlainData }))
            {
                this.InvokeEntryCallbacks(path);
                return;
            }
            
            IDataHandler dataHandler = this.fileStreamingHandler;
            if (dataHandler != null)
            {
                dataHandler.BoostPriority(path);
            }

            this.environment.ThreadServices.QueueWorkItem(() =>
            {
                try
                {
                    serverAction();
                }
                catch (Exception ex)
                {
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }
                    if (dataHandler != null)
                    {
                        dataHandler.UnboostPriority(path);
                    }
                    // The handler may have been replaced since dataHandler was captured, so the
                    // current one is unboosted as well.
                    this.fileStreamingHandler?.UnboostPriority(path);
                    logger.Error("Error processing DownloadFile request.", ex);
                    // RemoveSingleFileDownload pulses the monitor, which requires holding this
                    // lock.
                    lock (this.singleFileDownloads)
                    {
                        this.RemoveSingleFileDownload(path);
                    }

                    try
                    {
                        callback(ServerError.NetworkError, path);
                    }
                    catch (Exception ex2)
                    {
                        logger.Warn("Unhandled error during calback invoke", ex2);
                    }
                }
            });
        }

        /// <summary>
        /// Manifest-processing phase. The file's dedup group is split out of the streaming
        /// dictionary, the path is added to it if missing, and the group is handed to the on-demand
        /// constructor and remembered for pruning. A path already in a remembered group only
        /// registers its callback.
        /// </summary>
        private void DownloadFileOutOfBand(FileEntry node, DownloadFileCompletion callback)
        {
            string path = node.Path;
            Signature dataSignature = node.DataSignature;
            logger.TraceFormat("Downloading '{0}' out of band", path);
            // Creates the out-of-band handler and onDemandFc on first use.
            this.GetOutOfBandDownloadDataHandler();

            // Path comparison is case-insensitive, matching the singleFileDownloads keys.
            if (this.demandedDedups.Any(demandedBatch => demandedBatch.Copies.Any(element => StringUtils.EqualsIgnoreCase(element.Path, path))))
            {
                logger.TraceFormat("Path {0} is already on dedup list, not requesting from server.", path);
                this.singleFileDownloads.Add(path, callback);
            }
            else
            {
                // On null, a new empty group is created, and the path is added to it below.
                CreateCopyInfo createCopyInfo = this.streamingInternalDedupDictionary.SplitDedupForSignature(dataSignature, path);
                if (createCopyInfo == null)
                {
                    createCopyInfo = new CreateCopyInfo();
                }

                bool pathFoundInDedupInfo = createCopyInfo.Copies.Any(element => StringUtils.EqualsIgnoreCase(element.Path, path));
                if (!pathFoundInDedupInfo)
                {
                    createCopyInfo.Copies.Add(new CreateCopyInfoElement(EntryType.File, path));
                }

                this.onDemandFc.AddDedupCopyInfo(path, createCopyInfo);

                this.demandedDedups.Add(createCopyInfo);

                ExecuteDownloadFile(path, callback, this.onDemandFc,
                    () => this.remoteServer.DownloadFileData(this.onDemandsRequestId, path, dataSignature, node.Size, node.Source));
            }
        }

        /// <summary>
        /// Peer phase. The data signature is remembered for the second pruning and requested on the
        /// second request id, feeding the main file constructor. A signature already requested only
        /// registers the callback for the new path.
        /// </summary>
        private void DownloadFileOutOfBandP2P(FileEntry node, DownloadFileCompletion callback)
        {
            logger.TraceFormat("Downloading '{0}' out of band during P2P", node.Path);
            this.GetP2POutOfBandDownloadDataHandler();

            if (this.demandedSigsDuringP2P.Any(demandedSig => demandedSig.Equals(node.DataSignature)))
            {
                logger.TraceFormat("Path {0} is already on dedup list, not requesting from server.", node.Path);
                this.singleFileDownloads.Add(node.Path, callback);
            }
            else
            {
                this.demandedSigsDuringP2P.Add(node.DataSignature);
                ExecuteDownloadFile(node.Path, callback, this.fileConstructor,
                    () => this.remoteServer.DownloadFileData(this.onDemandsRequestId, node.Path, node.DataSignature, node.Size, node.Source));
            }
        }

        /// <summary>
        /// Builds the manifest-processing out-of-band handler on first use. A new on-demand file
        /// constructor receives the data, and the stream manager is created with
        /// shouldStopFileConstructor set. Its completion callback acts only on failure.
        /// </summary>
        private void GetOutOfBandDownloadDataHandler()
        {
            if (this.fileStreamingHandler == null)
            {
                logger.Trace("Creating out of band data handler");
                this.onDemandFc= this.environment.CreateOnDemandFileConstructor(this.writeableFileSystem,
                    this.InvokeEntryCallbacks);
                IFileCreator fc = this.environment.GetDownloadFileCreator(this.writeableFileSystem, AllowCaching());
                ICombinedFileOpener foc = new SimpleCombinedFileOpener(new LocalStoreBasedFileOpener(this.localStore));
                MultiFileStreamManager sm = new MultiFileStreamManager(fc, foc, new EmptyFileSignatureStore(),
                    this.stagingArea, this.environment.ChunkCache, this.OnOutOfBandComplete, this.OnDownloadBlockComplete,
                    new EmptyAsyncFileConstructor(this.onDemandFc), shouldStopFileConstructor: true, metaDataCache: null,
                    cacheLargeFilePercentLimit: 50, brCachingMode: false, netEnvironment: this.netEnvironment);
                this.fileStreamingHandler = this.environment.CreateDataHandler(sm);
            }
        }

        /// <summary>
        /// Same as GetOutOfBandDownloadDataHandler, except that data goes to the main file
        /// constructor and the stream manager is created with shouldStopFileConstructor cleared.
        /// </summary>
        private void GetP2POutOfBandDownloadDataHandler()
        {
            if (this.fileStreamingHandler == null)
            {
                logger.Trace("Creating P2P out of band data handler");
                IFileCreator fc = this.environment.GetDownloadFileCreator(this.writeableFileSystem, AllowCaching());
                ICombinedFileOpener foc = new SimpleCombinedFileOpener(new LocalStoreBasedFileOpener(this.localStore));
                MultiFileStreamManager sm = new MultiFileStreamManager(fc, foc, new EmptyFileSignatureStore(),
                    this.stagingArea, this.environment.ChunkCache, this.OnOutOfBandComplete, this.OnDownloadBlockComplete,
                    new EmptyAsyncFileConstructor(this.fileConstructor), shouldStopFileConstructor: false,
                    metaDataCache: null, cacheLargeFilePercentLimit: 50, brCachingMode: false, netEnvironment: this.netEnvironment);
                this.fileStreamingHandler = this.environment.CreateDataHandler(sm);
            }
        }

        /// <summary>
        /// Success of the out-of-band stream does not end the download; only a failure completes
        /// it.
        /// </summary>
        private void OnOutOfBandComplete(ServerError status)
        {
            logger.TraceFormat("Out of band complete with status {0}", status);
            if (status != ServerError.Success)
            {
                this.OnComplete(status);
            }
        }

        /// <summary>
        /// Server reply to PrepareDownload. On success it builds the data handler for the bulk
        /// stream, whose completion callback is OnComplete itself, and starts the server download
        /// with the current and total progress figures. Only after the request is sent does it move
        /// to ServerDownload and replay queued urgent requests. User and BIVerification images set
        /// brCachingMode on the stream manager.
        /// </summary>
        public void OnPrepareResponse(ServerError status, bool manifestExists)
        {
            if (!status.IsSuccess)
            {
                this.OnComplete(status);
                return;
            }

            bool backupOverwriteDeprecated = this.imageInfo.ImageType == ImageType.User ||
                                             this.imageInfo.ImageType == ImageType.BIVerification;
            IFileCreator fc = this.environment.GetDownloadFileCreator(this.writeableFileSystem, AllowCaching());
            ICombinedFileOpener foc = new SimpleCombinedFileOpener(new LocalStoreBasedFileOpener(this.localStore));
            MultiFileStreamManager sm = new MultiFileStreamManager(fc, foc, new EmptyFileSignatureStore(), this.stagingArea,
                this.environment.ChunkCache, this.OnComplete, this.OnDownloadBlockComplete, new EmptyAsyncFileConstructor(this.fileConstructor),
                shouldStopFileConstructor: true, metaDataCache: null, cacheLargeFilePercentLimit: 50,
                brCachingMode: backupOverwriteDeprecated, netEnvironment: this.netEnvironment);
            this.fileStreamingHandler = this.environment.CreateDataHandler(sm);
            try
            {
                this.remoteServer.Download(this.requestId, (long)this.progressToken.FileCount,
                    (long)this.progressToken.TotalFiles,
                    (long)this.requestedManifest.TotalDataCount, (long)this.progressToken.ByteCount,
                    (long)this.progressToken.TotalBytes, (long)this.requestedManifest.TotalFileSize);
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Error processing TriggerFileDownload request.", ex);
                this.OnComplete(ServerError.NetworkError);
                return;
            }

            // Requests that arrived in a border phase stay queued until this point.
            lock (this.phaseLock)
            {
                this.currentPhase = Phase.ServerDownload;
            }
            
            EmptyDelayedUrgentTasks();
        }

        /// <summary>
        /// Replays queued urgent requests through DownloadFile. Every caller has already moved to a
        /// dispatching phase, so each request is routed rather than queued again. The queue lock is
        /// held throughout the replay.
        /// </summary>
        private void EmptyDelayedUrgentTasks()
        {
            List<DelayedUrgentTask> urgentTasks;
            lock (this.delayedUrgentsTasks)
            {
                urgentTasks = new List<DelayedUrgentTask>(this.delayedUrgentsTasks);
                this.delayedUrgentsTasks.Clear();

                foreach (DelayedUrgentTask urgentTask in urgentTasks)
                {
                    logger.TraceFormat("Sending delayed download file request for {0} to active download controller.",
                        urgentTask.node);
                    this.DownloadFile(urgentTask.node, urgentTask.callback);
                }
            }
        }

        /// <summary>
        /// Public completion entry, also the completion callback of the bulk data handler; it
        /// always confirms with the server.
        /// </summary>
        public void OnComplete(ServerError status)
        {
            this.OnComplete(status, true);
        }

        /// <summary>
        /// Runs once. It applies errorOverride, marks the download finished, unregisters both
        /// request ids and waits for stopStatus to report termination; success statistics are
        /// recorded only when completeOnServer is set. The remaining steps happen in
        /// FinishOnComplete, which starts after the data handler cleanup finishes, or at once when
        /// there is no handler.
        /// </summary>
        private void OnComplete(ServerError status, bool completeOnServer)
        {
            AbortCompletedCallback abortComplete= null;

            if(!this.completionOneTimeCounter.IsFirstTime())
            {
                return;
            }

            if (this.errorOverride!=null)
            {
                logger.DebugFormat("Received onComplete with status {0}, but was overriden with status {1}",
                    status, this.errorOverride);
                status = this.errorOverride;
            }

            this.environment.MarkDownloadComplete(this.imageInfo.ImageType);
            this.environment.UnregisterResponseHandler(this.onDemandsRequestId, status);
            this.environment.UnregisterResponseHandler(this.requestId, status);
            // Blocks until preprocessing and processing tasks have stopped.
            StopRunningTasks();
            if (status.IsSuccess)
            {
                if (completeOnServer)
                {
                    statMgr.Add(CounterNames.TotalBytesToReceive, (long) this.dataSizeBeforeDedup);
                    statMgr.Add(CounterNames.TotalBytesToReceiveAfterDedup, (long)this.dataSizeAfterDedup);
                    logger.DebugFormat(StatReport.GetClientDownloadSavingsReport());
                    logger.DebugFormat(StatReport.GetChunkStoreReport());
                }
            }
            logger.DebugFormat("Download completed with status {0}, shutdown={1}", status, this.environment.IsShutdown);
            try
            {
                if (abortComplete == null)
                {
                    abortComplete= () => this.FinishOnComplete(status, completeOnServer);
                }

                this.StartDataHandlerCleanup(abortComplete);
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Unexpected exception at OnComplete", ex);
            }
        }

        /// <summary>
        /// Final steps, each in its own try block so that a failure in one does not skip the next.
        /// It releases the manifest stream, the dedup index and the peer requests, then settles
        /// urgent requests. It confirms the status on the server, enlarges a disk-space error, and
        /// finally calls the completion callback.
        /// </summary>
        private void FinishOnComplete(ServerError status, bool completeOnServer)
        {
            try
            {
                if (this.downloadManifestStream != null)
                {
                    this.downloadManifestStream.Close();
                }

                if (this.dedupIndex != null)
                {
                    this.dedupIndex.TearDown();
                }

                if (this.UseBranchPeers())
                {
                    this.environment.PeerCacheAgentManager.CancelActiveRequests();
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Unexpected exception at FinishOnComplete", ex);
            }

            try
            {
                // On failure, pending and queued urgent requests get the download's status; after
                // a success, any request still pending gets InternalError, because it was never
                // reported as delivered.
                if (!status.IsSuccess)
                {
                    this.CallUrgentFilesCallbacks(status);
                }
                else
                {
                    if (this.CallUrgentFilesCallbacks(ServerError.InternalError) > 0)
                    {
                        logger.Warn("Download completed successfully, but some urgent files' callbacks were not called.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal( ex))
                {
                    throw;
                }
                logger.Error("Unexpected exception at FinishOnComplete urgent callback handling", ex);
            }

            try
            {
                if (completeOnServer)
                {
                    this.remoteServer.ConfirmDownloadComplete(this.requestId, status);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal( ex))
                {
                    throw;
                }
                logger.Error("Exception thrown when trying to update server of status", ex);
            }

            try
            {
                if (status.ErrorCode == ServerError.Code.NotEnoughDiskSpace)
                {
                    this.UpdateDiskSpaceError(status);
                }
                this.completionCallback(status);
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Exception thrown from callback", ex);
            }
        }

        /// <summary>
        /// CleanUp receives the negation of IsShutdown together with the callback; without a
        /// handler the callback runs at once on this thread.
        /// </summary>
        private void StartDataHandlerCleanup(AbortCompletedCallback callback)
        {
            if (this.fileStreamingHandler != null)
            {
                this.fileStreamingHandler.CleanUp(!this.environment.IsShutdown, callback);
            }
            else
            {
                callback();
            }
        }

        /// <summary>
        /// Fills in RequiredSize when the error carries none: the bytes still missing from the
        /// progress token, or the whole manifest size if that difference is zero. Free chunk-store
        /// capacity is then added. For example, 1000 total bytes with 400 received gives 600, and a
        /// cache with a maximum of 500 and 200 used adds 300, so 900 is reported.
        /// </summary>
        private void UpdateDiskSpaceError(ServerError status)
        {
            NotEnoughDiskSpaceError diskSpaceError = status as NotEnoughDiskSpaceError;
            if (diskSpaceError != null)
            {
                ulong totalBytesLeftToDownload = 0;
                if (diskSpaceError.RequiredSize == 0)
                {
                    totalBytesLeftToDownload = this.progressToken.TotalBytes - this.progressToken.ByteCount;
                    if (totalBytesLeftToDownload == 0)
                    {
                        totalBytesLeftToDownload = this.requestedManifest.TotalFileSize;
                    }

                    diskSpaceError.RequiredSize = totalBytesLeftToDownload;
                }

                IChunkStoreCache chunkStoreCache = this.environment.ChunkCache ?? new NullChunkStoreCache();
                long freeSpaceLeftChunkStore = chunkStoreCache.MaxSize - chunkStoreCache.CurrentSize;
                if (freeSpaceLeftChunkStore > 0)
                {
                    diskSpaceError.RequiredSize += (ulong) freeSpaceLeftChunkStore;
                }
            }
        }

        /// <summary>
        /// Returns how many callbacks were called. A queued request for a path that is already
        /// pending replaces the pending callback, so that path is counted once.
        /// </summary>
        private int CallUrgentFilesCallbacks(ServerError status)
        {
            Dictionary<string, DownloadFileCompletion> localSingleFileDownloads;
            // Pending and delayed requests are drained in one atomic step under both locks. The
            // queue lock is taken first, as EmptyDelayedUrgentTasks holds it while its replay adds
            // to singleFileDownloads. The pulse wakes a phase-border waiter, which then sees zero
            // entries. Callbacks run after the locks are released.
            lock (this.delayedUrgentsTasks)
            {
                lock (this.singleFileDownloads)
                {
                    localSingleFileDownloads= new Dictionary<string, DownloadFileCompletion>(this.singleFileDownloads);
                    while(this.delayedUrgentsTasks.Count!= 0)
                    {
                        DelayedUrgentTask delayedUrgentTask= this.delayedUrgentsTasks.Dequeue();
                        localSingleFileDownloads[delayedUrgentTask.node.Path]= delayedUrgentTask.callback;
                    }
                    this.singleFileDownloads.Clear();
                    Monitor.Pulse(this.singleFileDownloads);
                }
            }
            // Each callback's exception is logged with its path, so the remaining callbacks still
            // run.
            foreach(KeyValuePair<string, DownloadFileCompletion> kvp in localSingleFileDownloads)
            {
                try
                {
                    kvp.Value(status, kvp.Key);
                }
                catch (Exception ex)
                {
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }
                    ex.Data["path"] = kvp.Key;
                    logger.Error("Unexpected exception at OnComplete while calling urgent file callback.", ex);
                }
            }

            return localSingleFileDownloads.Count;
        }

        #region IResponseHandlers

        #region IDataResponseHandler

        /// <summary>
        /// Stream events from the server are passed to the current data handler.
        /// </summary>
        public void OpenStream(int streamId, TransferStreamInfo info, RpcSendEventCallback getNextMessage,
            IXmitTarget responseCallback)
        {
            this.fileStreamingHandler.OpenStream(streamId, info, getNextMessage, responseCallback);
        }

        public void StreamBlockArrived(int streamId, byte[] block, bool isLast, RpcSendEventCallback getNextMessage)
        {
            this.fileStreamingHandler.StreamBlockArrived(streamId, block, isLast, getNextMessage);
        }

        /// <summary>
        /// Ends the current data handler's transmission and drops it, so the next phase can create
        /// another; with no handler it does nothing.
        /// </summary>
        public void XmitComplete(ServerError status)
        {
            if (this.fileStreamingHandler != null)
            {
                this.fileStreamingHandler.XmitComplete(status);
                this.fileStreamingHandler= null;
            }
        }

        #endregion

        /// <summary>
        /// Called by the file constructors for each finished entry, and by ExecuteDownloadFile when
        /// a file is already present. The item callback runs first; an encryption failure there
        /// sets errorOverride to CannotEncryptFile before it is rethrown, and every exception gets
        /// the path attached. A pending single-file request for the path is then removed under the
        /// lock, and its callback is called with Success outside the lock. After that the path's
        /// priority boost is removed.
        /// </summary>
        public void InvokeEntryCallbacks(string path)
        {
            logger.TraceFormat("Calling agent callback for {0}", path);
            try
            {
                this.itemCallback(path);
            }
            catch (CantEncryptFileException ex)
            {
                ex.Data["node.Path"]= path;
                logger.Debug("Error in item callback, setting status override to CantEncryptFile", ex);
                this.errorOverride= ServerError.CannotEncryptFile;
                throw;
            } catch (Exception ex)
            {
                ex.Data["node.Path"]= path;
                throw;
            }

            DownloadFileCompletion callback;
            IDataHandler fsHandler;
            lock (singleFileDownloads)
            {
                if (!this.singleFileDownloads.TryGetValue(path, out callback))
                {
                    // Nobody's waiting for this.
                    return;
                }
                this.RemoveSingleFileDownload(path);
            }

            logger.TraceFormat("Calling agent on demand callback for {0}", path);
            try
            {
                callback(ServerError.Success, path);
            }
            catch (Exception ex)
            {
                ex.Data["path"]= path;
                throw;
            }
            fsHandler= this.fileStreamingHandler;
            if (fsHandler != null)
            {
                fsHandler.UnboostPriority(path);
            }
        }

        /// <summary>
        /// The caller must hold the singleFileDownloads lock, because Monitor.Pulse throws
        /// otherwise; the pulse wakes WaitForOnDemandCompletionAndMovePhase to check the count
        /// again.
        /// </summary>
        private void RemoveSingleFileDownload(string path)
        {
            this.singleFileDownloads.Remove(path);
            Monitor.Pulse(this.singleFileDownloads);
        }

        #region stats
        /// <summary>
        /// Completion of the manifest upload; success needs no action here.
        /// </summary>
        private void OnManifestTransferComplete(ServerError status)
        {
            if (!status.IsSuccess)
            {
                this.OnComplete(status);
            }
        }

        /// <summary>
        /// Only data streams are counted, both in the per-file token and in the overall progress
        /// token.
        /// </summary>
        private void OnDownloadBlockComplete(TransferStreamInfo streamInfo, long byteCnt, bool isLast)
        {
            if (streamInfo.IsStreamTypeData())
            {
                GetSingleFileToken(streamInfo.Signature, streamInfo.Size, byteCnt, isLast);
                UpdateDownloadToken(byteCnt, isLast);
            }
        }

        /// <summary>
        /// Keeps one token per data signature. An unknown signature gets a token built from 1 and
        /// its size, unless the call is for its last block, which returns null and counts nothing.
        /// Bytes are added; on the last block the token is removed and its file count incremented.
        /// For example, DownloadFile on a 300-byte file creates the entry at 0 bytes, and blocks of
        /// 200 and 100, the second marked last, bring it to 300 and remove it.
        /// </summary>
        private IProgressToken GetSingleFileToken(Signature signature, long size, long byteCnt, bool isLast)
        {
            IPrivateProgressToken pt;
            IProgressToken result;
            lock (this.openFilesProgress)
            {
                if (!this.openFilesProgress.TryGetValue(signature, out pt))
                {
                    if (isLast)
                    {
                        return null;
                    }
                    pt = new PrivateProgressToken(1, (ulong) size);
                    this.openFilesProgress.Add(signature, pt);
                }

                pt.ByteCount += (ulong) byteCnt;
                if (isLast)
                {
                    this.openFilesProgress.Remove(signature);
                    ++pt.FileCount;
                }

                result= new ProgressToken(pt);
            }
            return result;
        }

        /// <summary>
        /// Adds to the overall progress token; a file is counted when its last block arrives.
        /// </summary>
        private void UpdateDownloadToken(long byteCnt, bool isLast)
        {
            this.progressToken.ByteCount+= (ulong) byteCnt;
            if (isLast)
            {
                ++this.progressToken.FileCount;
            }
        }
        #endregion

        /// <summary>
        /// Turns the asynchronous termination notice of stopStatus into a blocking wait on the
        /// calling thread.
        /// </summary>
        private void StopRunningTasks()
        {
            Synchronizer synchronizer= new Synchronizer();
            this.stopStatus.WaitForTermination(synchronizer.NotifyComplete);
            synchronizer.BlockUntilNotifyComplete();
        }
        #endregion

        #endregion
    }
}
