/*
 * One retention layer: the minimum seconds between kept archives, how many archives the layer
 * holds, and whether pruning enforces that spacing.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public class ArchiveFrequencyConfigEntry
    {
        /// <summary>
        /// ArchiveManager reads 0 here as never archive and -1 as always archive.
        /// </summary>
        public long DurationSec { get; set; }

        public uint MaxSnapshots { get; set; }

        public bool EnforceFrequency { get; set; }

        public override string ToString()
        {
            return string.Format("[Duration: {0}, Max-snapshots: {1}, Enforce-frequency: {2}]", StringUtils.FormatNumber(DurationSec), MaxSnapshots, EnforceFrequency);
        }
    }
}
