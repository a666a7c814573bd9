using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// What the dedup pipeline decided for one node: which of its content still has to be
    /// transferred, and whether the node goes into the processed manifest. Fields, so stations
    /// can change the flags by reference.
    /// </summary>
    public class ProcessingResult
    {
        public ManifestContent TransferContent;
        public ManifestContent FileSystemContent;
        public bool IncludeNode;
    }
}
