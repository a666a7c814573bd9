/*
 * Resolves a node's metadata without transfer when it is already known. Handle runs only while
 * TransferContent asks for Meta. A directory whose meta file properties are found by the index's
 * SIS2 check simply loses Meta from both masks. Otherwise, metadata found in the cache by
 * signature is handed to the file constructor and Meta is removed. When neither applies, the masks
 * stay as they are and the metadata is transferred.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.Signatures;

    public class PipelineExternalMetaDedup : PipelineBase
    {
        private readonly IDedupIndex dedupIndex;
        private readonly SignatureMismatchHolder mismatches;
        private readonly IMetaDataCache metaDataCache;

        public PipelineExternalMetaDedup(
                                         PipelineArguments arguments,
                                         IDedupIndex dedupIndex,
                                         SignatureMismatchHolder mismatches,
                                         IMetaDataCache metaDataCache)
            : base(arguments)
        {
            this.dedupIndex = dedupIndex;
            this.mismatches = mismatches;
            this.metaDataCache = metaDataCache;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            if (ManifestUtils.IsContentMeta(token.Result.TransferContent) == false)
            {
                return token;
            }

            try
            {
                HandleExternalMetaDedup(token);
            }
            catch (SignatureMismatchException e)
            {
                mismatches.AddMismatch(e);
                return ResetTokenWithError(token, new SignatureMismatchError());
            }

            return token;
        }

        private void HandleExternalMetaDedup(PipelineToken token)
        {
            Signature metaSignature = token.OriginalNode.MetaSignature;
            bool isDirectory = (token.OriginalNode.Type != EntryType.File);

            FileProperties metaFileProp = token.ToMetaFileProperties();
            // Only directories get the SIS2 check; files go straight to the cache. This branch
            // adds nothing to the meta-dedup count.
            if (isDirectory && dedupIndex.ExistsInSis2(metaFileProp))
            {
                ManifestUtils.RemoveContentMeta(ref token.Result.TransferContent);
                ManifestUtils.RemoveContentMeta(ref token.Result.FileSystemContent);
                return;
            }

            // The cache is tried for both files and directories that were not matched above.
            MetaData metaData = GetCachedMeta(metaSignature);
            if (metaData != null)
            {
                fileConstructor.HandleMetaPartArrived(
                                                       metaFileProp,
                                                       isDirectory,
                                                       metaData);

                ManifestUtils.RemoveContentMeta(ref token.Result.TransferContent);
                ManifestUtils.RemoveContentMeta(ref token.Result.FileSystemContent);
            }
        }

        /// <summary>
        /// Counts one meta-dedup hit each time the cache returns metadata, so the statistic tracks
        /// cache hits only.
        /// </summary>
        private MetaData GetCachedMeta(Signature signature)
        {
            MetaData metaData = metaDataCache.Get(signature);

            if (metaData != null)
            {
                Statistics.AddMetaDedupFile();
            }

            return metaData;
        }
    }
}
