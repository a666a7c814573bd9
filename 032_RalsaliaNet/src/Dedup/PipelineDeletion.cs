/*
 * Rejects delete operations. HandleDeletion throws for a Delete node and otherwise returns false,
 * so tokens pass through unchanged unless a subclass override returns true and stops them.
 */
namespace Ralsalia.Net.Dedup
{
    using System;

    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Manifest;

    public class PipelineDeletion : PipelineBase
    {
        public PipelineDeletion(PipelineArguments arguments)
            : base(arguments)
        {
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            if (HandleDeletion(token))
            {
                return ResetToken(token);
            }

            return token;
        }

        /// <summary>
        /// An override that returns true makes Handle reset the token.
        /// </summary>
        protected virtual bool HandleDeletion(PipelineToken token)
        {
            if (token.OriginalNode.Operation == ManifestOperation.Delete)
            {
                throw new InvalidOperationException("Delete op is illegal in this context.");
            }

            return false;
        }
    }
}
