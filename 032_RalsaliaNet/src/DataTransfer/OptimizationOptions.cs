using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Net.DataTransfer
{
    /// <summary>
    /// Transfer optimizations. Built from a configuration, block diff follows
    /// "blockDiffOptimizationEnabled" (on by default) and partial diff "enablePartialDiffCache"
    /// (off by default); built plainly, both are off. The size thresholds always come from the
    /// configuration: "fileSizeForBlockDiff" in bytes and "minDiffFileSize" in KiB.
    /// </summary>
    public class OptimizationOptions : IOptimizationOptions
    {
        private const long DefaultMinDiffFileSizeKb = 10 * 1024;

        public OptimizationOptions()
        {
            MinSizeToChunk = ConfigEnvironment.GetConfigNumericLong("fileSizeForBlockDiff", long.MaxValue);
            MinDiffFileSize = ConfigEnvironment.GetConfigNumericLong("minDiffFileSize", DefaultMinDiffFileSizeKb) * 1024;
        }

        public OptimizationOptions(IConfigEnvironmentSupplier configSupplier)
        {
            IConfigEnvironment config = configSupplier.ConfigEnvironment;
            EnableBlockDiff = config.GetConfigBool("blockDiffOptimizationEnabled", true);
            EnablePartialDiff = config.GetConfigBool("enablePartialDiffCache", false);
            MinSizeToChunk = config.GetConfigNumericLong("fileSizeForBlockDiff", long.MaxValue);
            MinDiffFileSize = config.GetConfigNumericLong("minDiffFileSize", DefaultMinDiffFileSizeKb) * 1024;
        }

        public bool EnableBlockDiff { get; set; }

        public bool EnablePartialDiff { get; set; }

        public long MinSizeToChunk { get; set; }

        public long MinDiffFileSize { get; set; }
    }
}
