/*
 * Runs each node of a streaming manifest through an ordered list of pipeline stations and writes
 * the nodes they accept into a result manifest, with a priority for each and a running tally of
 * disk space per drive. A run can be done in one call through GetProcessedManifest, or step by
 * step: CreateManifestProcessingState, then ProcessManifest until it returns false, then
 * FinalizeManifestProcessing. The state object holds the manifest enumerator. The first
 * ProcessManifest call resets the per-run fields and reports the task as started to the stop
 * monitor; reaching the end of the manifest, or any exception, disposes the enumerator and reports
 * the task as terminated. A failed node's status is kept in lastError and turned into an exception
 * before the next node, or at finalization.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Exceptions;
using Math = System.Math;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Dedup
{
    public abstract class ManifestProcessing
    {
        /// <summary>
        /// Carries one run's position between ProcessManifest calls and serves a single run. After
        /// enumeration ends, the enumerator is disposed but stays set, so IsInit keeps returning
        /// true and the run does not start again.
        /// </summary>
        public sealed class ManifestProcessingState
        {
            public IStreamingManifest Manifest { get; private set; }
            public IEnumerator<ManifestNode> IterManifest { get; set; }
            public IStreamingWriteManifest Result { get; private set; }
            public object Cookie { get; set; }

            public ManifestProcessingState(IStreamingManifest manifest, IStreamingWriteManifest result)
            {
                Manifest = manifest;
                Result = result;
            }

            /// <summary>
            /// True once BeginManifestProcessing has stored the enumerator, which is what limits
            /// Init to the first ProcessManifest call.
            /// </summary>
            public bool IsInit()
            {
                return IterManifest != null;
            }
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManifestProcessing));
        protected readonly IDedupIndex dedupIndex;
        protected readonly IStagingArea stagingArea;
        protected readonly IInternalDedupDictionary internalDedupDictionary;
        protected readonly IFileConstructor fileConstructor;
        /// <summary>
        /// Maps a signature to a priority used to raise the priority of file nodes; it may be null,
        /// in which case CalculateNodePriority keeps each node's own priority.
        /// </summary>
        private readonly IDictionary<Signature, uint> priorities;
        private readonly IStoppableQueueStatus shouldStop;
        protected readonly SignatureMismatchHolder mismatches;
        protected readonly bool enableBiOutOfCvd;

        /// <summary>
        /// Ordered stations that each node passes through. It is not filled in this class, so it
        /// must hold a list before ProcessManifest runs; a null list makes the foreach in
        /// RunPipeline throw NullReferenceException.
        /// </summary>
        protected List<IPipelineStation> dedupPipeline;

        protected readonly ProcessingStatistics statistics;
        /// <summary>
        /// Bytes of file data to be transferred, keyed by drive letter; Init recreates it and
        /// Finish checks it against the staging area.
        /// </summary>
        private Dictionary<char, long> diskSpaceRequirementPerDrive;

        /// <summary>
        /// Status of the last node run through the pipeline. CheckForTermination turns a failure
        /// here, other than a signature mismatch, into an exception before the next node or during
        /// FinalizeManifestProcessing.
        /// </summary>
        private ServerError lastError;
        protected IMetaDataCache metaDataCache;

        protected ManifestProcessing(IDedupIndex dedupIndex, IStagingArea stagingArea, IMetaDataCache metaDataCache,
                                     IInternalDedupDictionary internalDedupDictionary,
                                     IFileConstructor fileConstructor,
                                     IDictionary<Signature, uint> priorities,
                                     IStoppableQueueStatus shouldStop, bool enableBiOutOfCvd)
        {
            this.dedupIndex = dedupIndex;
            this.stagingArea = stagingArea;
            this.metaDataCache = metaDataCache;
            this.internalDedupDictionary = internalDedupDictionary;
            this.fileConstructor = fileConstructor;
            this.priorities = priorities;
            this.shouldStop = shouldStop;
            this.enableBiOutOfCvd = enableBiOutOfCvd;

            statistics = new ProcessingStatistics();
            mismatches = new SignatureMismatchHolder();
        }

        /// <summary>
        /// Blocking form of the stepwise API: the empty do-while body keeps calling ProcessManifest
        /// until the manifest is exhausted, then finalizes. An exception from any step propagates
        /// after cleanup has already run.
        /// </summary>
        public ServerError GetProcessedManifest(IStreamingWriteManifest result, IStreamingManifest manifest)
        {
            ManifestProcessingState state = CreateManifestProcessingState(manifest, result);

            do
            {
            } while (ProcessManifest(state));

            return FinalizeManifestProcessing(state);
        }

        public static ManifestProcessingState CreateManifestProcessingState(IStreamingManifest manifest,
                                                                            IStreamingWriteManifest result)
        {
            return new ManifestProcessingState(manifest, result);
        }

        /// <summary>
        /// Init runs before the enumerator is requested, so counters, the disk tally and lastError
        /// are reset and the task is registered as started. If GetEnumerator throws, CleanRun
        /// balances that registration before the exception is rethrown.
        /// </summary>
        private void BeginManifestProcessing(ManifestProcessingState state)
        {
            Init(state.Manifest);

            try
            {
                IEnumerator<ManifestNode> iterManifest = state.Manifest.GetEnumerator();
                state.IterManifest = iterManifest;
            }
            catch (Exception e)
            {
                LogWarn(e);
                DisposeIterManifest(state);
                CleanRun();

                throw;
            }
        }

        /// <summary>
        /// Cancellation, which CheckForTermination raises on a stop request, is an expected outcome
        /// and is logged at debug level; any other exception is logged as a warning with the full
        /// exception.
        /// </summary>
        private static void LogWarn(Exception e)
        {
            if (e is OperationCanceledException)
            {
                logger.Debug("Failed to process manifest: " + e.Message);
            }
            else
            {
                logger.Warn("Failed to process manifest", e);
            }
        }

        private static void DisposeIterManifest(ManifestProcessingState state)
        {
            if (state.IterManifest != null)
            {
                state.IterManifest.Dispose();
            }
        }

        /// <summary>
        /// Processes one node per call, returning true after a node went through the pipeline and
        /// false once the manifest is exhausted. Both the false return and any exception dispose
        /// the enumerator and call CleanRun, so callers need no cleanup of their own; exceptions
        /// are rethrown unchanged.
        /// </summary>
        public bool ProcessManifest(ManifestProcessingState state)
        {
            if (!state.IsInit())
            {
                BeginManifestProcessing(state);
            }

            try
            {
                if (state.IterManifest.MoveNext())
                {
                    RunPipeline(state.IterManifest, state.Result);
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to process manifest", e);
                DisposeIterManifest(state);
                CleanRun();

                throw;
            }

            DisposeIterManifest(state);
            CleanRun();

            return false;
        }

        /// <summary>
        /// Recorded signature mismatches take precedence: their error object is returned, and
        /// neither the stop check nor Finish runs, so the result manifest is not finalized.
        /// Otherwise a stop request, or a non-mismatch failure left by the last node, throws here.
        /// </summary>
        public ServerError FinalizeManifestProcessing(ManifestProcessingState state)
        {
            if (mismatches.HasMismatches())
            {
                return mismatches.CreateErrorObject();
            }

            CheckForTermination();
            return Finish(state.Result);
        }

        /// <summary>
        /// The token goes from station to station, each station returning the token the next one
        /// receives. The stop check runs first, so a failure recorded for the previous node throws
        /// before this node is touched. Only a successful status writes the node and updates the
        /// counters; a failure is just stored in lastError.
        /// </summary>
        private void RunPipeline(IEnumerator<ManifestNode> iterManifest, IStreamingWriteManifest result)
        {
            // runs in loop manner, until reaching the last pipe station or until a rejection of the node.
            CheckForTermination();
            ManifestNode currentNode = iterManifest.Current;
            PipelineToken token = new PipelineToken(currentNode);
            foreach (IPipelineStation pipeStation in dedupPipeline)
            {
                token = pipeStation.Handle(token);
                if (token.StopProcessing)
                {
                    break;
                }
            }

            lastError = token.Status;

            if (lastError.IsSuccess)
            {
                UpdateDedupManifest(token, result);
                UpdateCounters(token);
            }
        }

        /// <summary>
        /// Inside the inherited class should implement here the part that counts the various counters
        /// </summary>
        /// <param name="node"></param>
        protected abstract void IncrementCounters(ManifestNode node);

        /// <summary>
        /// Resets per-run state. An override has to call this base version, because
        /// UpdateDedupManifest and Finish use diskSpaceRequirementPerDrive and only this method
        /// creates it.
        /// </summary>
        protected virtual void Init(IStreamingManifest manifest)
        {
            statistics.Init(manifest);
            diskSpaceRequirementPerDrive = new Dictionary<char, long>();
            lastError = ServerError.Success;
            shouldStop.StoppableTaskStarted(statistics);
        }

        private void CleanRun()
        {
            shouldStop.StoppableTaskTerminated(statistics);
        }

        /// <summary>
        /// Finalizes the result, compresses the internal dedup dictionary and records statistics.
        /// It then adds each drive's internal dedup size to the node tally and checks every drive
        /// against the staging area. Example: nodes needing 150 bytes on C plus 30 internal bytes
        /// give 180 bytes checked for C. The first drive that lacks space throws
        /// NotEnoughDiskSpaceException with that drive and its total.
        /// </summary>
        protected virtual ServerError Finish(IStreamingWriteManifest result)
        {
            result.FinalizeManifest();
            internalDedupDictionary.Compress();
            statistics.RecordResultStatistics(result);
            statistics.LogStatistics();

            Dictionary<char, long> internalSize = statistics.GetInternalDedupSize();
            foreach (var kvp in internalSize)
            {
                char driveLetter = kvp.Key;
                long size;
                // TryGetValue leaves size at 0 for a drive not yet in the tally, so the sum starts
                // from zero.
                diskSpaceRequirementPerDrive.TryGetValue(driveLetter, out size);
                diskSpaceRequirementPerDrive[driveLetter] = size + kvp.Value;
            }

            foreach (var kvp in diskSpaceRequirementPerDrive)
            {
                if (stagingArea.HaveEnoughDiskspace(kvp.Key, kvp.Value))
                    continue;
                throw new NotEnoughDiskSpaceException("Not enough disk space", kvp.Key, (ulong)kvp.Value);
            }

            return ServerError.Success;
        }

        /// <summary>
        /// A node is written only when its transfer content is not None and its operation is not
        /// Nop; in that case, data content on a file adds the file's size to its drive's tally. The
        /// tally is still taken when InsertNode skips the node because IncludeNode is false.
        /// Example: two data files of 100 and 50 bytes on C give C: 150.
        /// </summary>
        private void UpdateDedupManifest(PipelineToken token, IStreamingWriteManifest result)
        {
            ManifestNode node = token.OriginalNode;
            char driveLetter = StringUtils.GetDriveLetter(token.Path);

            // if current node contains DataContent add its size to DriveInformation
            if (!ManifestUtils.IsContentNone(token.Result.TransferContent) && node.Operation != ManifestOperation.Nop)
            {
                InsertNode(result, token);

                if (ManifestUtils.IsContentData(token.Result.TransferContent) && node.Type == EntryType.File)
                {
                    long diskSpaceRequirement;
                    diskSpaceRequirementPerDrive.TryGetValue(driveLetter, out diskSpaceRequirement);
                    diskSpaceRequirementPerDrive[driveLetter] = diskSpaceRequirement + ((FileEntry)node).Size;
                }
            }
        }

        /// <summary>
        /// IncrementCounters runs when the original node carried data content and is not a delete,
        /// but the transfer content the pipeline chose for it is not data.
        /// </summary>
        private void UpdateCounters(PipelineToken token)
        {
            ManifestNode node = token.OriginalNode;
            // if the content of the original node wasn't data content, and we've replaced it with data content
            // we need to update the counters        
            if (node.Operation != ManifestOperation.Delete &&
                ManifestUtils.IsContentData(node.Content) &&
                !ManifestUtils.IsContentData(token.Result.TransferContent))
            {
                IncrementCounters(node);
            }
        }

        /// <summary>
        /// The node is written with its own operation and the transfer content from the pipeline;
        /// only its priority is recomputed.
        /// </summary>
        private void InsertNode(IStreamingWriteManifest result, PipelineToken token)
        {
            if (!token.Result.IncludeNode)
            {
                return;
            }
            ManifestNode node = token.OriginalNode;
            uint priority = CalculateNodePriority(node);

            result.InsertNode(node, node.Operation, token.Result.TransferContent, priority);
        }

        /// <summary>
        /// Stop requests are checked before node errors. A NotEnoughDiskSpaceError becomes
        /// NotEnoughDiskSpaceException carrying the error's drive, with statistics.ResultFileSize
        /// as the size. Any other failure except SignatureMismatchError becomes
        /// ApplicationException.
        /// </summary>
        private void CheckForTermination()
        {
            if (shouldStop.TerminateTaskIfShouldStop(statistics))
            {
                logger.Debug("GetProcessedManifest stopped mid work due to disconnect.");
                throw new OperationCanceledException("Operation cancelled due to network disconnect");
            }
            if (!lastError.IsSuccess && lastError.ErrorCode != ServerError.Code.SignatureMismatchError)
            {
                if (lastError is NotEnoughDiskSpaceError)
                {
                    throw new NotEnoughDiskSpaceException("Not enough disk space",
                                                          (lastError as NotEnoughDiskSpaceError).DriveLetter,
                                                          statistics.ResultFileSize);
                }

                throw new ApplicationException("Manifest processing failed with " + lastError);
            }
        }

        /// <summary>
        /// Non-file nodes, and every node when the map is null, keep their own priority. A file
        /// takes the largest of its own priority and the mapped priorities of its data and meta
        /// signatures. Example: a node priority of 3, a data signature mapped to 7 and a meta
        /// signature mapped to 5 give 7; with neither signature in the map the result is 3.
        /// </summary>
        private uint CalculateNodePriority(ManifestNode node)
        {
            uint priority = node.Priority;

            if (node.Type != EntryType.File || priorities == null)
            {
                return priority;
            }

            uint dataSignaturePriority;
            if (priorities.TryGetValue(((FileEntry)node).DataSignature, out dataSignaturePriority))
            {
                priority = Math.Max(priority, dataSignaturePriority);
            }
            uint metaDataSignaturePriority;
            if (priorities.TryGetValue(node.MetaSignature, out metaDataSignaturePriority))
            {
                priority = Math.Max(priority, metaDataSignaturePriority);
            }

            return priority;
        }
    }
}
