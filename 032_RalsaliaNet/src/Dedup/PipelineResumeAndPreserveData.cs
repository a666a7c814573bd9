/*
 * Decides, for file nodes only, whether data still has to be transferred. If the node's own
 * content lacks Data, an offline file is handled in the staging area; otherwise the data is
 * preserved from the staging area, and if it cannot be found Data is added to both masks. If the
 * node carries Data but the staging area no longer needs it, Data is dropped from both masks and
 * counted as external dedup. In each resolved case, the file constructor is told the data is not
 * needed.
 */
namespace Ralsalia.Net.Dedup
{
    using System;

    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Manifest;

    public class PipelineResumeAndPreserveData : PipelineBase
    {
        private readonly bool enableBiOutOfCvd;

        public PipelineResumeAndPreserveData(
                                             PipelineArguments arguments,
                                             bool enableBiOutOfCvd)
            : base(arguments)
        {
            this.enableBiOutOfCvd = enableBiOutOfCvd;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            if (token.OriginalNode.Type != EntryType.File)
            {
                return token;
            }

            ProcessingResult result = token.Result;
            FileEntry fileEntry = (FileEntry)token.OriginalNode;

            // The branch is chosen by the node's own Content, not by the result masks.
            if (ManifestUtils.IsContentData(token.OriginalNode.Content) == false)
            {
                if (ManifestUtils.IsContentOffline(result.FileSystemContent))
                {
                    HandleOfflineFile(token, fileEntry);
                    return token;
                }

                // Only a true result tells the file constructor the data is not needed. False
                // means Data was added to both masks for transfer, or the token was reset with an error.
                if (TryPreserveData(token))
                {
                    MarkDataNotNeeded(token);
                }

                return token;
            }

            // When the staging area already has this data, both the transfer and the file-system
            // write of it are dropped.
            if (NeedsFileData(token.Path, fileEntry) == false)
            {
                ManifestUtils.RemoveContentData(ref result.TransferContent);
                ManifestUtils.RemoveContentData(ref result.FileSystemContent);

                MarkDataNotNeeded(token);
                Statistics.AddExternalDedupFile(fileEntry.Size);
            }

            return token;
        }

        /// <summary>
        /// Creates the offline file only if the staging area still needs one and the drive has room
        /// for Size bytes. A disk-space failure stops the token and leaves the constructor
        /// untouched. Otherwise the Offline bit is cleared from both masks and the data is marked
        /// not needed.
        /// </summary>
        private void HandleOfflineFile(PipelineToken token, FileEntry fileEntry)
        {
            string path = token.Path;
            ProcessingResult result = token.Result;

            if (stagingArea.NeedsOfflineFile(fileEntry.Path, fileEntry.Size))
            {
                char driveLetter = StringUtils.GetDriveLetter(path);
                if (!stagingArea.HaveEnoughDiskspace(driveLetter, fileEntry.Size))
                {
                    ResetTokenWithError(token, NoDiskSpaceError(token));
                    return;
                }

                stagingArea.CreateOfflineFile(
                                              path,
                                              fileEntry.Size);
            }

            // The bitwise clear keeps any other flags in the masks.
            result.FileSystemContent &= ~ManifestContent.Offline;
            result.TransferContent &= ~ManifestContent.Offline;

            MarkDataNotNeeded(token);
        }

        /// <summary>
        /// Returns true when the data is already in place, the node is in BI with the flag on, or
        /// the staging area preserved it. Returns false when the token was stopped for disk space
        /// or Data was added to both masks. Disk space is checked before the BI rules, so even an
        /// in-BI node can fail with a disk-space error.
        /// </summary>
        private bool TryPreserveData(PipelineToken token)
        {
            string path = token.Path;
            FileEntry fileEntry = (FileEntry)token.OriginalNode;
            char driveLetter = StringUtils.GetDriveLetter(path);

            try
            {
                if (NeedsFileData(path, fileEntry) == false)
                {
                    return true;
                }

                if (stagingArea.HaveEnoughDiskspace(
                                                    driveLetter,
                                                    fileEntry.Size) == false)
                {
                    ResetTokenWithError(token, NoDiskSpaceError(token));
                    return false;
                }

                if (IsOutOfBi(fileEntry, enableBiOutOfCvd))
                {
                    token.Result.FileSystemContent |= ManifestContent.Data;
                    token.Result.TransferContent |= ManifestContent.Data;
                    return false;
                }

                if (enableBiOutOfCvd && fileEntry.InBi)
                {
                    logger.VerboseFormat("Content data for BI node, no need to preserve");
                    return true;
                }

                CreationResult result =
                    TryPreserveDataToStagingArea(fileEntry.ToFileProperties());
                if (result == CreationResult.NotFound)
                {
                    token.Result.FileSystemContent |= ManifestContent.Data;
                    token.Result.TransferContent |= ManifestContent.Data;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                e.Data["node"] = fileEntry.ToString();
                throw;
            }
        }

        /// <summary>
        /// An EFSFileException is read as NotFound, so the caller sends the data instead; other
        /// exceptions propagate.
        /// </summary>
        private CreationResult TryPreserveDataToStagingArea(FileProperties properties)
        {
            try
            {
                return stagingArea.PreserveData(properties);
            }
            catch (EFSFileException)
            {
                return CreationResult.NotFound;
            }
        }

        private void MarkDataNotNeeded(PipelineToken token)
        {
            fileConstructor.MarkDataNotNeeded(token.OriginalNode.ToFileProperties());
        }
    }
}
