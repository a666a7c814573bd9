/*
 * Combines four streaming prioritizers into one file priority as a weighted sum, with each weight
 * read from configuration once at construction. The conductor and weight arrays are matched by
 * index, so their order must stay aligned.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class StreamingConductor: IStreamingConductor
    {
        private IStreamingConductor[] streamingConductors;
        private double[] weights;
        private IConfiguration config = Self.GetConfiguration();

        public StreamingConductor(IStreamingManifest manifest, IMacroExpander macroExpander)
        {
            streamingConductors = new IStreamingConductor[] {
                Self.CreateWindowsPrefetchStreamingConductor(),
                Self.CreateLastModifiedStreamingConductor(manifest),
                Self.CreatePathStreamingConductor(macroExpander),
                Self.CreateLastAccessStreamingConductor()
            };
            // The weights follow the same order as the conductors above: prefetch, last modified,
            // path, last access.
            weights = new double[]
                          {
                              GetWeight("streamingWindowsPrefetchWeight"),
                              GetWeight("streamingLastModifiedWeight"),
                              GetWeight("streamingPathWeight"),
                              GetWeight("streamingLastAccessWeight"),
                          };
        }

        /// <summary>
        /// Sums each conductor's priority times its weight and truncates the total to uint. For
        /// example, priorities 100, 50, 10 and 0 with weights 0.5, 0.2, 0.2 and 0.1 give 50 + 10 +
        /// 2 + 0 = 62, and a total of 62.9 would also return 62.
        /// </summary>
        public uint GetFilePriority(FileEntry fileEntry)
        {
            double priorityInExpectationOverAll = 0;
            for (int i = 0; i < streamingConductors.Length; ++i)
            {
                priorityInExpectationOverAll += streamingConductors[i].GetFilePriority(fileEntry)*weights[i];
            }
            return (uint) priorityInExpectationOverAll;
        }

        private double GetWeight(string configValue)
        {
            return config.GetConfigDouble(configValue);
        }
    }
}
