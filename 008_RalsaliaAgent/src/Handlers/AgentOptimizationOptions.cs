using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Transfer optimizations for the agent's uploads, read from the agent configuration when
    /// made: block diff is on unless the caller turns it off, files of at least
    /// "fileSizeForBlockDiff" bytes are chunked (none by default), partial diffs follow
    /// "enablePartialDiffCache", and "minDiffFileSize" is in KB (10 MB by default).
    /// </summary>
    public class AgentOptimizationOptions : IOptimizationOptions
    {
        public AgentOptimizationOptions()
        {
            EnableBlockDiff = true;
            EnablePartialDiff = ConfigEnvironment.GetConfigBool("enablePartialDiffCache", false);
            MinSizeToChunk = ConfigEnvironment.GetConfigNumericLong("fileSizeForBlockDiff", long.MaxValue);
            MinDiffFileSize = ConfigEnvironment.GetConfigNumericLong("minDiffFileSize", 10 * 1024) * 1024;
        }

        public bool EnableBlockDiff { get; set; }

        public bool EnablePartialDiff { get; set; }

        public long MinSizeToChunk { get; set; }

        public long MinDiffFileSize { get; set; }
    }
}
