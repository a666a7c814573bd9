using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Dedup;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// The agent's pass over a download manifest. Each node goes through the stations in order:
    /// skip no-op entries, validate, refuse deletions, keep what the staging area already holds,
    /// copy data found in the local dedup index, share data within the download, then the same
    /// for metadata against the staging area, the dedup index and the metadata cache. A file that
    /// need not be transferred counts as done in the download's progress.
    /// </summary>
    public class AgentManifestProcessing : ManifestProcessing
    {
        private const bool EnableBiOutOfCvd = false;

        private readonly IProgressCounters progress;

        public AgentManifestProcessing(INetEnvironment netEnvironment, IDedupIndex dedupIndex, IStagingArea stagingArea,
            IMetaDataCache metaDataCache, IInternalDedupDictionary internalDedupDictionary, IFileConstructor fileConstructor,
            IDictionary<Signature, uint> priorities, IStoppableQueueStatus shouldStop, IProgressCounters progress)
            : base(dedupIndex, stagingArea, metaDataCache, internalDedupDictionary, fileConstructor, priorities, shouldStop, EnableBiOutOfCvd)
        {
            this.progress = progress;
            var arguments = new PipelineArguments
            {
                StagingArea = stagingArea,
                NetEnvironment = netEnvironment,
                FileConstructor = fileConstructor
            };
            dedupPipeline = new List<IPipelineStation>
            {
                new PipelineInitialProcessing(arguments, EnableBiOutOfCvd),
                new PipelineValidation(arguments),
                new PipelineDeletion(arguments),
                new PipelineResumeAndPreserveData(arguments, EnableBiOutOfCvd),
                new PipelineAgentExternalDataDedup(arguments, dedupIndex, mismatches),
                new PipelineInternalDataDedup(arguments, internalDedupDictionary),
                new PipelineResumeAndPreserveMeta(arguments, EnableBiOutOfCvd),
                new PipelineExternalMetaDedup(arguments, dedupIndex, mismatches, metaDataCache)
            };
            foreach (IPipelineStation station in dedupPipeline)
            {
                station.Statistics = statistics;
            }
        }

        protected override void IncrementCounters(ManifestNode node)
        {
            progress.UpdateContainerCounter(((FileEntry)node).Size, DateTime.UtcNow);
        }
    }
}
