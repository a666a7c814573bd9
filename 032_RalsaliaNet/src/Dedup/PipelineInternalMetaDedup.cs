/*
 * Applies the internal data scheme to metadata. The node's meta signature, path and entry type go
 * to the shared internal-dedup dictionary. A node the dictionary rejects stops asking for its
 * metadata to be transferred. There is no disk-space check and no cast to FileEntry, so
 * directories take part as well.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common;
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Manifest;
    using Ralsalia.Common.Signatures;

    public class PipelineInternalMetaDedup : PipelineBase
    {
        private readonly IInternalDedupDictionary internalDedupDictionary;

        public PipelineInternalMetaDedup(
                                         PipelineArguments arguments,
                                         IInternalDedupDictionary internalDedupDictionary)
            : base(arguments)
        {
            this.internalDedupDictionary = internalDedupDictionary;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            if (ManifestUtils.IsContentMeta(token.Result.TransferContent) == false)
            {
                return token;
            }

            HandleInternalMetaDedup(token);
            return token;
        }

        private void HandleInternalMetaDedup(PipelineToken token)
        {
            ManifestNode manifestNode = token.OriginalNode;
            string path = token.Path;

            // Nodes with an empty meta signature are not registered, and their metadata stays in
            // the transfer.
            if (manifestNode.MetaSignature.Equals(Signature.EmptySignature))
            {
                logger.WarnFormat("Empty meta data signature supplied for {0}", path);
                return;
            }

            bool isLegal =
                internalDedupDictionary.AddMetaInternalDedup(
                                                             manifestNode.MetaSignature,
                                                             path,
                                                             manifestNode.Type);

            // Illegal means this path was already added, i.e. internally dedup-able
            if (isLegal == false)
            {
                logger.VerboseFormat(
                                       "Meta-data for {0} (signature: {1}) " +
                                       "is found internal-duplicates list, adding copy entry",
                                       path,
                                       manifestNode.MetaSignature);

                // Only the transfer mask changes; FileSystemContent keeps Meta, and the meta-dedup
                // count grows by one for each rejected node.
                ManifestUtils.RemoveContentMeta(ref token.Result.TransferContent);
                Statistics.AddMetaDedupFile();

                return;
            }

            logger.VerboseFormat(
                                   "Adding new meta-data entry to internal-duplicates list, path: {0}, signature: {1}",
                                   path,
                                   manifestNode.MetaSignature);
        }
    }
}
