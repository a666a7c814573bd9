/*
 * Settable switches for block diff and partial diff, plus two long size thresholds.
 */
namespace Ralsalia.Net.DataTransfer
{
    public interface IOptimizationOptions
    {
        bool EnableBlockDiff { get; set; }

        bool EnablePartialDiff { get; set; }

        long MinSizeToChunk { get; set; }

        long MinDiffFileSize { get; set; }
    }
}
