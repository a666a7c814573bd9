/*
 * Handles manifest operations that need no transfer: Skip and Nop nodes are stopped with empty
 * masks. Every other operation passes through unchanged to later stations.
 */
namespace Ralsalia.Net.Dedup
{
    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Manifest;

    public class PipelineInitialProcessing : PipelineBase
    {
        protected readonly bool enableBiOutOfCvd;

        public PipelineInitialProcessing(
                                         PipelineArguments arguments,
                                         bool enableBiOutOfCvd)
            : base(arguments)
        {
            this.enableBiOutOfCvd = enableBiOutOfCvd;
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            ManifestNode node = token.OriginalNode;

            if (node.Operation == ManifestOperation.Skip)
            {
                return HandleSkipOperation(token);
            }

            if (node.Operation == ManifestOperation.Nop)
            {
                return HandleNopOperation(token);
            }

            return token;
        }

        /// <summary>
        /// Tries to keep the node's metadata in the staging area before stopping the token. The
        /// boolean result is ignored, and the reset that follows empties both masks.
        /// </summary>
        protected virtual PipelineToken HandleNopOperation(PipelineToken token)
        {
            logger.VerboseFormat(
                                   "NOP operation request for {0}, no actions taken",
                                   token.Path);
            TryPreserveMeta(token, enableBiOutOfCvd);
            return ResetToken(token);
        }

        /// <summary>
        /// Skip does nothing on disk; the token is only stopped.
        /// </summary>
        private PipelineToken HandleSkipOperation(PipelineToken token)
        {
            logger.VerboseFormat(
                                   "SKIP operation request for {0}, no actions taken",
                                   token.Path);
            return ResetToken(token);
        }
    }
}
