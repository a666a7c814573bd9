using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// Carries one manifest node through the stations of the dedup pipeline. It starts with all of
    /// the node's content to transfer and the node included; a station may reduce that, set an
    /// error status, or stop the pipeline for the node.
    /// </summary>
    public class PipelineToken
    {
        public PipelineToken(ManifestNode originalNode)
        {
            OriginalNode = originalNode;
            Path = originalNode.Path;
            Result = new ProcessingResult { TransferContent = originalNode.Content, IncludeNode = true };
            Status = ServerError.Success;
        }

        public ManifestNode OriginalNode { get; private set; }

        public string Path { get; private set; }

        public ProcessingResult Result { get; private set; }

        public ServerError Status { get; set; }

        public bool StopProcessing { get; set; }

        public FileSystem.FileProperties ToFileProperties()
        {
            return OriginalNode.ToFileProperties();
        }

        public FileSystem.FileProperties ToMetaFileProperties()
        {
            return OriginalNode.ToMetaFileProperties();
        }
    }
}
