/*
 * Rejects manifest nodes whose operation contradicts their state by throwing InvalidDataException.
 * The rejected cases are a Nop on a file, MovedToBi on a node whose InBi is false, and OutOfBi on
 * a node whose InBi is true. Any other token is returned unchanged.
 */
namespace Ralsalia.Net.Dedup
{
    using System.IO;

    using Ralsalia.Common.Dedup;
    using Ralsalia.Common.Manifest;

    public class PipelineValidation : PipelineBase
    {
        public PipelineValidation(PipelineArguments arguments)
            : base(arguments)
        {
        }

        public override PipelineToken Handle(PipelineToken token)
        {
            ManifestNode node = token.OriginalNode;

            if (node.Type == EntryType.File &&
                node.Operation == ManifestOperation.Nop)
            {
                throw new InvalidDataException("NOP operation for file " + node.Path);
            }

            if (node.Operation == ManifestOperation.MovedToBi &&
                node.InBi == false)
            {
                throw new InvalidDataException("MovedToBi operation for BI file " + node.Path);
            }

            if (node.Operation == ManifestOperation.OutOfBi &&
                node.InBi == true)
            {
                throw new InvalidDataException("OutOfBi operation for non-BI file " + node.Path);
            }

            return token;
        }
    }
}
