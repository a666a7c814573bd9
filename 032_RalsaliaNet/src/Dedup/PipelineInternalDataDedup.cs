/*
 * Detects files within the same job that share data. The first path seen for a data signature is
 * registered in the shared internal-dedup dictionary. When the dictionary rejects a later path,
 * that path stops asking for its data to be transferred. Disk space for the full file size is
 * checked before the lookup, for duplicates too.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.Signatures;

    public class PipelineInternalDataDedup : PipelineBase
    {
        private readonly IInternalDedupDictionary internalDedupDictionary;

        public PipelineInternalDataDedup(
                                         PipelineArguments arguments,
                                         IInternalDedupDictionary internalDedupDictionary)
            : base(arguments)
        {
            this.internalDedupDictionary = internalDedupDictionary;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            if (ManifestUtils.IsContentData(token.Result.TransferContent) == false)
            {
                return token;
            }

            // The cast relies on Data being requested only for file entries.
            FileEntry fileEntry = (FileEntry)token.OriginalNode;

            if (stagingArea.HaveEnoughDiskspace(
                                                StringUtils.GetDriveLetter(token.Path),
                                                fileEntry.Size) == false)
            {
                // A disk-space failure stops the token before the dictionary is updated, so this
                // path is never registered.
                return ResetTokenWithError(token, NoDiskSpaceError(token));
            }

            HandleInternalDataDedup(token);
            return token;
        }

        private void HandleInternalDataDedup(PipelineToken token)
        {
            FileEntry fileEntry = (FileEntry)token.OriginalNode;
            string path = token.Path;

            // An empty signature cannot identify content, so the file is neither registered nor
            // deduplicated and its data stays in the transfer.
            if (fileEntry.DataSignature.Equals(Signature.EmptySignature))
            {
                logger.WarnFormat("Empty data signature supplied for {0}", path);
                return;
            }

            bool isLegal =
                internalDedupDictionary.AddDataInternalDedup(
                                                             fileEntry.DataSignature,
                                                             path);

            // Illegal means this path was already added, i.e. internally dedup-able
            if (isLegal == false)
            {
                logger.VerboseFormat(
                                       "Data for {0} (signature: {1}) " +
                                       "is found internal-duplicates list, adding copy entry",
                                       path,
                                       fileEntry.DataSignature);

                // Only TransferContent loses Data; FileSystemContent still lists it, so the file
                // is still written while its bytes are not sent. The statistics record the size
                // under the path's drive letter.
                ManifestUtils.RemoveContentData(ref token.Result.TransferContent);
                Statistics.AddInternalDedupFile(
                                                StringUtils.GetDriveLetter(
                                                                           path),
                                                fileEntry.Size);

                return;
            }

            logger.VerboseFormat(
                                   "Adding new data entry to internal-duplicates list, path: {0}, signature: {1}",
                                   path,
                                   fileEntry.DataSignature);
        }
    }
}
