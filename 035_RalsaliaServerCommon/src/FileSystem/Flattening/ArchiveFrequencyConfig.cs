/*
 * Holds the ordered retention layers and the total archive limit that ArchiveManager builds and
 * later reads when pruning. ToString joins the entries back to back inside brackets, then adds the
 * max-archives count.
 */
using System.Collections.Generic;
using System.Text;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public class ArchiveFrequencyConfig
    {
        public IList<ArchiveFrequencyConfigEntry> ArchiveFrequencyConfigEntries { get; private set; }

        public uint MaxArchives { get; set; }

        public ArchiveFrequencyConfig()
        {
            // The initial capacity of 4 fits the four layers that ArchiveManager can add; more
            // entries would still grow the list.
            ArchiveFrequencyConfigEntries = new List<ArchiveFrequencyConfigEntry>(4);
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("[");
            foreach (var entry in ArchiveFrequencyConfigEntries)
            {
                result.Append(entry);
            }
            result.AppendFormat(", Max-archives: {0}]", MaxArchives);
            return result.ToString();
        }
    }
}
