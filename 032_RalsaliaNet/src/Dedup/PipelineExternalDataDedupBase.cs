/*
 * Tries to satisfy a file's data from the dedup index instead of transferring it. Handle acts only
 * while TransferContent still asks for Data, checks disk space through the subclass, then asks the
 * index to create the data at the destination by signature. When a copy or pointer is created, or
 * a creation error counts as partial success, Data leaves both masks and the file constructor is
 * told. If the subclass also supplies cached metadata, Meta is dropped as well. A signature
 * mismatch is recorded and stops the token with an error.
 */
namespace Ralsalia.Net.Dedup
{
    using System;

    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.Signatures;

    public abstract class PipelineExternalDataDedupBase : PipelineBase
    {
        protected readonly IDedupIndex dedupIndex;
        protected readonly SignatureMismatchHolder mismatches;

        protected PipelineExternalDataDedupBase(
                                                PipelineArguments arguments,
                                                IDedupIndex dedupIndex,
                                                SignatureMismatchHolder mismatches)
            : base(arguments)
        {
            this.dedupIndex = dedupIndex;
            this.mismatches = mismatches;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            if (ManifestUtils.IsContentData(token.Result.TransferContent) == false)
            {
                return token;
            }

            // The cast relies on Data being requested only for file entries.
            FileEntry fileEntry = (FileEntry)token.OriginalNode;

            if (HaveEnoughDiskSpaceForExternalDedup(token.Path, fileEntry.Size) == false)
            {
                return ResetTokenWithError(token, NoDiskSpaceError(token));
            }

            try
            {
                // The external-dedup count grows only when the data was resolved through the
                // index, including an accepted I/O error.
                if (HandleExternalDataDedup(token))
                {
                    Statistics.AddExternalDedupFile(fileEntry.Size);
                }
            }
            catch (SignatureMismatchException e)
            {
                // The mismatch is stored in the shared holder before the token is stopped with an
                // error.
                mismatches.AddMismatch(e);
                return ResetTokenWithError(token, new SignatureMismatchError());
            }

            return token;
        }

        /// <summary>
        /// Returns false only when the index reports NotFound, which leaves Data in both masks for
        /// transfer. Any other result means a copy or a virtual pointer now exists at dstPath.
        /// </summary>
        private bool HandleExternalDataDedup(PipelineToken token)
        {
            FileEntry fileEntry = (FileEntry)token.OriginalNode;
            FileProperties fileProp = token.ToFileProperties();
            string dstPath = token.Path;

            // Metadata is looked up before the copy so it can be passed to the index; null means
            // none was cached.
            MetaData meta = GetCachedMeta(fileEntry.MetaSignature);

            try
            {
                CreationResult result;
                if (
                    (result = dedupIndex.CreateCopy(
                                                          fileEntry.DataSignature,
                                                          dstPath,
                                                          meta,
                                                          fileEntry.Size,
                                                          contextId)) == CreationResult.NotFound)
                {
                    return false;
                }

                logger.TraceFormat(
                                     "File {0} found in SIS by signature={1}, created {2}. " +
                                     "Meta-data supplied to dedupIndex = {3}",
                                     dstPath,
                                     fileEntry.DataSignature,
                                     (result == CreationResult.Copied) ? "copy" : "virtual pointer",
                                     (meta == null) ? "null" : meta.ToString());
                fileConstructor.MarkDataNotNeeded(fileProp);
            }
            catch (Exception e)
            {
                // An accepted I/O error is handed to the file constructor with its code, and
                // execution still goes on to clear Data as if the copy had succeeded.
                if (SkipExceptionOnFileCreationIfPossible(dstPath, e))
                {
                    fileConstructor.SkipData(
                                                fileProp,
                                                (int)e.Data["ioErrorCode"]);
                }
                else
                {
                    throw;
                }
            }

            ManifestUtils.RemoveContentData(ref token.Result.TransferContent);
            ManifestUtils.RemoveContentData(ref token.Result.FileSystemContent);

            // Meta is dropped only when cached metadata was found; with null it stays in the masks
            // and is still transferred.
            if (meta != null)
            {
                fileConstructor.MarkMetaNotNeeded(fileProp);
                ManifestUtils.RemoveContentMeta(ref token.Result.TransferContent);
                ManifestUtils.RemoveContentMeta(ref token.Result.FileSystemContent);
            }

            return true;
        }

        /// <summary>
        /// False makes Handle stop the token with a disk-space error before the index is touched.
        /// </summary>
        protected abstract bool HaveEnoughDiskSpaceForExternalDedup(string path, long size);

        protected abstract MetaData GetCachedMeta(Signature signature);
    }
}
