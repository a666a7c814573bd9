using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent.Streaming
{
    /// <summary>
    /// Constructs common files from blocks.
    /// </summary>
    public interface IOnDemandFileConstructor : IFileConstructor
    {
        /// <summary>
        /// Records that the file at path can be built by copying existing deduplicated data, so it
        /// does not have to be fetched again.
        /// </summary>
        void AddDedupCopyInfo(string path, CreateCopyInfo copyInfo);
    }
}
