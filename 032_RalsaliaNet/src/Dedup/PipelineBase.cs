/*
 * Shared base for pipeline stations: each subclass implements Handle, which takes a PipelineToken
 * and returns it, possibly changed. The helpers let a station stop a token and ask the staging
 * area whether a path still needs data or metadata. They also preserve metadata into the staging
 * area and add Meta to both masks when that fails, so the metadata is transferred instead. An I/O
 * failure carrying an "ioErrorCode" entry can count as success through the environment's
 * partial-success logic. Other exceptions get the node text added to their Data and are rethrown.
 */
namespace Ralsalia.Net.Dedup
{
    using System;
    using System.IO;

    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Common.Stat;

    public abstract class PipelineBase : IPipelineStation
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(PipelineBase));
        protected static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;
        protected IStagingArea stagingArea;
        protected INetEnvironment netEnvironment;
        protected IFileConstructor fileConstructor;
        protected PvdId contextId;

        /// <summary>
        /// The constructor does not set this; stations that call Statistics methods need it
        /// assigned before Handle runs.
        /// </summary>
        public ProcessingStatistics Statistics { get; set; }

        protected PipelineBase(PipelineArguments arguments)
        {
            stagingArea = arguments.StagingArea;
            netEnvironment = arguments.NetEnvironment;
            fileConstructor = arguments.FileConstructor;
            contextId = arguments.ContextId;
        }

        public abstract PipelineToken Handle(PipelineToken token);

        /// <summary>
        /// Records the error in Status and then stops the token like ResetToken, so the caller sees
        /// both the error and empty masks.
        /// </summary>
        protected PipelineToken ResetTokenWithError(PipelineToken token, ServerError error)
        {
            token.Status = error;
            return ResetToken(token);
        }

        /// <summary>
        /// Stops later stations and empties the result: the node is excluded and neither mask asks
        /// for anything, which discards any Data or Meta flags set earlier.
        /// </summary>
        protected PipelineToken ResetToken(PipelineToken token)
        {
            token.StopProcessing = true;
            token.Result.IncludeNode = false;
            token.Result.FileSystemContent = ManifestContent.None;
            token.Result.TransferContent = ManifestContent.None;

            return token;
        }

        /// <summary>
        /// Returns true when the metadata needs nothing more: the staging area does not need it,
        /// the node is in BI with the flag on, or it was preserved into the staging area. Returns
        /// false when Meta was added to both masks so it must be transferred. The order matters:
        /// the need check comes first, then out-of-BI nodes are always sent, then in-BI nodes are
        /// left alone, and only then is preservation tried.
        /// </summary>
        protected bool TryPreserveMeta(PipelineToken token, bool enableBiOutOfCvd)
        {
            string path = token.Path;
            ManifestNode node = token.OriginalNode;
            // Any entry type other than File is treated as a directory and uses the directory
            // staging calls.
            bool isDirectory = (node.Type != EntryType.File);
            try
            {
                if (NeedsFileMetadata(path, node) == false)
                {
                    return true;
                }

                if (IsOutOfBi(node, enableBiOutOfCvd))
                {
                    token.Result.FileSystemContent |= ManifestContent.Meta;
                    token.Result.TransferContent |= ManifestContent.Meta;
                    return false;
                }

                if (enableBiOutOfCvd && node.InBi)
                {
                    logger.VerboseFormat("Content meta for BI node, no need to preserve");
                    return true;
                }

                if (TryPreserveMetaToStagingArea(path, isDirectory, node.MetaSignature) == false)
                {
                    token.Result.FileSystemContent |= ManifestContent.Meta;
                    token.Result.TransferContent |= ManifestContent.Meta;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // The node text is attached for diagnostics; a bare throw keeps the original stack
                // trace.
                e.Data["node"] = node.ToString();
                throw;
            }
        }

        /// <summary>
        /// Turns an EFSFileException from the staging area into false, so the caller can fall back
        /// to transferring the metadata; other exceptions propagate.
        /// </summary>
        protected bool TryPreserveMetaToStagingArea(
                                                    string path,
                                                    bool isDir,
                                                    Signature metaSignature)
        {
            try
            {
                if (isDir == false)
                {
                    stagingArea.PreserveFileMeta(
                                                   path,
                                                   metaSignature);
                }
                else
                {
                    stagingArea.PreserveDirMeta(
                                                  path,
                                                  metaSignature);
                }

                return true;
            }
            catch (EFSFileException)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the staging area, with the file or directory call, whether metadata with this
        /// signature is still needed at the path. A failure whose I/O code the partial-success
        /// logic accepts for this path reports true instead of throwing.
        /// </summary>
        protected bool NeedsFileMetadata(
                                         string path,
                                         ManifestNode entry)
        {
            try
            {
                if (entry.Type == EntryType.File)
                {
                    return stagingArea.NeedsFileMetadata(
                                                          path,
                                                          entry.MetaSignature);
                }

                return stagingArea.NeedsDirMetadata(
                                                     path,
                                                     entry.MetaSignature);
            }
            catch (Exception e)
            {
                if (SkipExceptionOnFileCreationIfPossible(path, e))
                {
                    return true;
                }

                e.Data["entry"] = entry.ToString();
                throw;
            }
        }

        /// <summary>
        /// Asks whether the staging area still needs data with this signature and size at the path;
        /// an accepted I/O error reports true, as in NeedsFileMetadata.
        /// </summary>
        protected bool NeedsFileData(
                                     string path,
                                     FileEntry fileEntry)
        {
            try
            {
                return stagingArea.NeedsFileData(
                                                 path,
                                                 fileEntry.DataSignature,
                                                 fileEntry.Size);
            }
            catch (Exception e)
            {
                if (SkipExceptionOnFileCreationIfPossible(path, e))
                {
                    return true;
                }

                e.Data["fileEntry"] = fileEntry.ToString();
                throw;
            }
        }

        /// <summary>
        /// True only when BI-out-of-CVD handling is enabled and the operation is OutOfBi; with the
        /// flag off, no node counts as out of BI.
        /// </summary>
        protected bool IsOutOfBi(ManifestNode node, bool enableBiOutOfCvd)
        {
            return (enableBiOutOfCvd && node.Operation == ManifestOperation.OutOfBi);
        }

        /// <summary>
        /// The error names only the drive letter taken from the token's path.
        /// </summary>
        public static NotEnoughDiskSpaceError NoDiskSpaceError(PipelineToken token)
        {
            return new NotEnoughDiskSpaceError(StringUtils.GetDriveLetter(token.Path));
        }

        /// <summary>
        /// Returns true only when the exception's Data has an "ioErrorCode" entry and the
        /// partial-success logic counts that code on dstPath as success; without the entry the
        /// result is false. The value is unboxed with an int cast, so any other boxed type would
        /// throw here.
        /// </summary>
        protected bool SkipExceptionOnFileCreationIfPossible(
                                                             string dstPath,
                                                             Exception e)
        {
            if (e.Data.Contains("ioErrorCode") == false)
            {
                return false;
            }

            int code = (int)e.Data["ioErrorCode"];

            if (netEnvironment.PartialSuccessLogic.ShouldBeCountedAsSuccess(
                                                                            code,
                                                                            dstPath) == false)
            {
                return false;
            }

            logger.DebugFormat("Skipping {0} with I/O error code {1}, on matched pattern", dstPath, code);
            return true;
        }
    }
}
