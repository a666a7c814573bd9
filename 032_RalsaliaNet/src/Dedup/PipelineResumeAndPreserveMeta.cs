/*
 * Settles a node's metadata, choosing a branch by FileSystemContent. When Meta is listed and Data
 * is not, metadata the staging area no longer needs is dropped and counted. When Data is listed
 * without Meta, metadata goes from the staging area to the file constructor if the staging area
 * wants it preserved. When neither is listed and the node carries no Meta, the file and directory
 * preservation rules decide. Metadata that cannot be found is put back in both masks for transfer.
 */
namespace Ralsalia.Net.Dedup
{
    using System;

    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.Signatures;

    public class PipelineResumeAndPreserveMeta : PipelineBase
    {
        private readonly bool enableBiOutOfCvd;

        public PipelineResumeAndPreserveMeta(
                                             PipelineArguments arguments,
                                             bool enableBiOutOfCvd)
            : base(arguments)
        {
            this.enableBiOutOfCvd = enableBiOutOfCvd;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            ProcessingResult result = token.Result;
            ManifestNode node = token.OriginalNode;

            // While Data is still pending, Meta is kept even if the staging area does not need it.
            if (ManifestUtils.IsContentMeta(result.FileSystemContent))
            {
                if (ManifestUtils.IsContentData(result.FileSystemContent) == false &&
                    NeedsFileMetadata(token.Path, node) == false)
                {
                    ManifestUtils.RemoveContentMeta(ref result.TransferContent);
                    ManifestUtils.RemoveContentMeta(ref result.FileSystemContent);

                    MarkMetaNotNeeded(token);
                    Statistics.AddMetaDedupFile();
                }

                return token;
            }

            // Meta is absent from FileSystemContent here, but the data will be written, so
            // metadata is taken from the staging area when it asks for preservation.
            if (ManifestUtils.IsContentData(result.FileSystemContent))
            {
                if (stagingArea.NeedsPreserveFileMeta(token.Path))
                {
                    PreserveMetaWithFileConstructor(token);
                }
                else
                {
                    MarkMetaNotNeeded(token);
                }

                return token;
            }

            // transferContent == meta, fileSystemContent == none
            if (ManifestUtils.IsContentMeta(token.OriginalNode.Content) == false)
            {
                PreserveMetaOnContentNone(token);
            }

            return token;
        }

        /// <summary>
        /// A null result from GetMetaToPreserve adds Meta to both masks, so the metadata is
        /// transferred instead.
        /// </summary>
        private void PreserveMetaWithFileConstructor(PipelineToken token)
        {
            ManifestNode node = token.OriginalNode;
            MetaData meta = GetMetaToPreserve(token);
            if (meta != null)
            {
                bool isDirectory = (node.Type != EntryType.File);
                fileConstructor.HandleMetaPartArrived(
                                                       node.ToMetaFileProperties(),
                                                       isDirectory,
                                                       meta);
            }
            else
            {
                token.Result.FileSystemContent |= ManifestContent.Meta;
                token.Result.TransferContent |= ManifestContent.Meta;
            }
        }

        /// <summary>
        /// The checks run in order: need check, out-of-BI nodes get Meta for transfer, in-BI nodes
        /// with the flag are skipped, files go through the file constructor, and directories are
        /// preserved directly in the staging area. A failed directory preservation falls back to
        /// transfer.
        /// </summary>
        private void PreserveMetaOnContentNone(PipelineToken token)
        {
            string path = token.Path;
            ManifestNode node = token.OriginalNode;

            try
            {
                if (NeedsFileMetadata(path, node) == false)
                {
                    MarkMetaNotNeeded(token);
                    return;
                }

                if (IsOutOfBi(node, enableBiOutOfCvd))
                {
                    token.Result.FileSystemContent |= ManifestContent.Meta;
                    token.Result.TransferContent |= ManifestContent.Meta;
                    return;
                }

                if (enableBiOutOfCvd && node.InBi)
                {
                    logger.VerboseFormat("Content meta for BI node, no need to preserve");
                    MarkMetaNotNeeded(token);
                    return;
                }

                if (node.Type == EntryType.File)
                {
                    if (stagingArea.NeedsPreserveFileMeta(token.Path))
                    {
                        PreserveMetaWithFileConstructor(token);
                    }
                    else
                    {
                        MarkMetaNotNeeded(token);
                    }

                    return;
                }

                // The directory flag is passed as true because only non-file entries reach this
                // call.
                if (TryPreserveMetaToStagingArea(
                                                token.Path,
                                                true,
                                                node.MetaSignature))
                {
                    MarkMetaNotNeeded(token);
                }
                else
                {
                    token.Result.FileSystemContent |= ManifestContent.Meta;
                    token.Result.TransferContent |= ManifestContent.Meta;
                }
            }
            catch (Exception e)
            {
                e.Data["node"] = node.ToString();
                throw;
            }
        }

        /// <summary>
        /// Returns null for an out-of-BI node, whose metadata must be sent, and when the staging
        /// area throws EFSFileException while reading it.
        /// </summary>
        private MetaData GetMetaToPreserve(PipelineToken token)
        {
            if (IsOutOfBi(token.OriginalNode, enableBiOutOfCvd))
            {
                return null;
            }

            try
            {
                return stagingArea.GetMetaData(
                                               token.Path,
                                               token.OriginalNode.MetaSignature);
            }
            catch (EFSFileException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only files are reported to the file constructor; for directories this does nothing.
        /// </summary>
        private void MarkMetaNotNeeded(PipelineToken token)
        {
            if (token.OriginalNode.Type == EntryType.File)
            {
                fileConstructor.MarkMetaNotNeeded(token.ToMetaFileProperties());
            }
        }
    }
}
