using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Dedup;

namespace Ralsalia.Agent.Handlers {
    /// <summary>
    /// Pipeline used in the agent, external dedup.
    /// </summary>
    public class PipelineAgentExternalDataDedup : PipelineExternalDataDedupBase {
        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="arguments">Pipeline arguments</param>
        /// <param name="mismatches">Signature mismatch holder.</param>
        public PipelineAgentExternalDataDedup(PipelineArguments arguments, IDedupIndex dedupIndex, SignatureMismatchHolder mismatches)
            : base(arguments, dedupIndex, mismatches) {
        }

        /// <summary>
        /// Check if there is enough disk space to hold the externally requested data on disk.
        /// </summary>
        /// <param name="path">Where the data will be stored.</param>
        /// <param name="size">The amount of bytes to be stored.</param>
        /// <returns>True of there is enough spase, false otherwise.</returns>
        protected override bool HaveEnoughDiskSpaceForExternalDedup(string path, long size) {
            // Only the drive letter of the path is passed on, so any two paths on the same drive
            // get the same answer for the same size.
            return stagingArea.HaveEnoughDiskspace(StringUtils.GetDriveLetter(path), size);
        }

        /// <summary>
        /// This handler keeps no cached metadata, so every lookup misses and callers must cope with
        /// a null result.
        /// </summary>
        protected override MetaData GetCachedMeta(Signature signature) {
            return null;
        }
    }
}
