using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Dedup;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Dedup
{
    /// <summary>
    /// The server's pass over an uploaded manifest, which yields the manifest of what the client
    /// must still send. Each node goes through the stations in order: skip no-op entries,
    /// validate, record deletions on the new layer's deletion list (and drop deleted volumes from
    /// the CVD's volume list, adding every other volume), keep what the staging area already
    /// holds, take data that the dedup index knows, share data within the upload, then the same
    /// for metadata. Data found on the server counts as uploaded in the device's progress.
    /// </summary>
    public class ServerManifestProcessing : ManifestProcessing
    {
        private readonly IDeleteMarker deleteMarker;
        private readonly IProgressCounters progressCounters;

        public ServerManifestProcessing(INetEnvironment netEnvironment, IDedupIndex dedupIndex, IStagingArea stagingArea,
            IInternalDedupDictionary internalDedupDictionary, IFileConstructor fileConstructor, IDeleteMarker deleteMarker,
            IMetaDataCache metaDataCache, IStoppableQueueStatus shouldStop, IProgressCounters progressCounters,
            IVolumeContainer volumes, bool enableBiOutOfCvd, IList<string> undeletedPaths, PvdId contextId)
            : base(dedupIndex, stagingArea, metaDataCache, internalDedupDictionary, fileConstructor, null, shouldStop, enableBiOutOfCvd)
        {
            this.deleteMarker = deleteMarker;
            this.progressCounters = progressCounters;
            var arguments = new PipelineArguments
            {
                StagingArea = stagingArea,
                NetEnvironment = netEnvironment,
                FileConstructor = fileConstructor,
                ContextId = contextId
            };
            dedupPipeline = new List<IPipelineStation>
            {
                new PipelineInitialProcessing(arguments, enableBiOutOfCvd),
                new PipelineValidation(arguments),
                new ServerPipelineDeletion(arguments, deleteMarker, volumes, undeletedPaths),
                new PipelineResumeAndPreserveData(arguments, enableBiOutOfCvd),
                new ServerPipelineExternalDataDedup(arguments, dedupIndex, mismatches, metaDataCache),
                new PipelineInternalDataDedup(arguments, internalDedupDictionary),
                new PipelineResumeAndPreserveMeta(arguments, enableBiOutOfCvd),
                new PipelineExternalMetaDedup(arguments, dedupIndex, mismatches, metaDataCache),
                new PipelineInternalMetaDedup(arguments, internalDedupDictionary)
            };
            foreach (IPipelineStation station in dedupPipeline)
            {
                station.Statistics = statistics;
            }
        }

        protected override void IncrementCounters(ManifestNode node)
        {
            progressCounters.UpdateContainerCounter(((FileEntry)node).Size, DateTime.UtcNow);
        }

        /// <summary>
        /// The deletion list is closed once the whole manifest went through.
        /// </summary>
        protected override ServerError Finish(IStreamingWriteManifest result)
        {
            ServerError status = base.Finish(result);
            deleteMarker.MarkFinalize();
            return status;
        }

        /// <summary>
        /// A deleted entry goes on the deletion list, unless the merge into the CVD's manifest
        /// found it was not really deleted; a deleted volume leaves the volume list. Nothing of a
        /// deletion is transferred.
        /// </summary>
        private sealed class ServerPipelineDeletion : PipelineDeletion
        {
            private readonly IDeleteMarker deleteMarker;
            private readonly IVolumeContainer volumes;
            private readonly HashSet<string> undeletedPaths;

            public ServerPipelineDeletion(PipelineArguments arguments, IDeleteMarker deleteMarker, IVolumeContainer volumes, IEnumerable<string> undeletedPaths)
                : base(arguments)
            {
                this.deleteMarker = deleteMarker;
                this.volumes = volumes;
                this.undeletedPaths = new HashSet<string>(undeletedPaths ?? new string[0], StringComparer.OrdinalIgnoreCase);
            }

            protected override bool HandleDeletion(PipelineToken token)
            {
                ManifestNode node = token.OriginalNode;
                bool isVolume = node.Type == EntryType.Volume;
                if (node.Operation != ManifestOperation.Delete)
                {
                    if (isVolume)
                    {
                        volumes.AddVolume(StringUtils.GetDriveLetter(token.Path));
                    }
                    return false;
                }

                if (isVolume)
                {
                    volumes.DeleteVolume(StringUtils.GetDriveLetter(token.Path));
                }
                if (!undeletedPaths.Contains(token.Path))
                {
                    deleteMarker.MarkFileForDeletion(token.Path);
                }
                return true;
            }
        }

        /// <summary>
        /// Data the dedup index holds is taken from it, with the metadata the server has cached
        /// for the file's meta signature, while the staging area has room on the file's drive.
        /// </summary>
        private sealed class ServerPipelineExternalDataDedup : PipelineExternalDataDedupBase
        {
            private readonly IMetaDataCache metaDataCache;

            public ServerPipelineExternalDataDedup(PipelineArguments arguments, IDedupIndex dedupIndex,
                SignatureMismatchHolder mismatches, IMetaDataCache metaDataCache)
                : base(arguments, dedupIndex, mismatches)
            {
                this.metaDataCache = metaDataCache;
            }

            protected override bool HaveEnoughDiskSpaceForExternalDedup(string path, long size)
            {
                return stagingArea.HaveEnoughDiskspace(StringUtils.GetDriveLetter(path), size);
            }

            protected override MetaData GetCachedMeta(Signature signature)
            {
                return metaDataCache == null ? null : metaDataCache.Get(signature);
            }
        }
    }
}
