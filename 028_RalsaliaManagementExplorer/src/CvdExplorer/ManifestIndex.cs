using System.Collections.Generic;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    /// <summary>
    /// The compact manifest's index: for each entry, keyed by the signature of its full path, where
    /// the entry starts in the manifest and the signature of its next sibling.
    /// </summary>
    public class ManifestIndex
    {
        private readonly Dictionary<InPlaceSig, ManifestIndexEntry> entries;

        public ManifestIndex(int capacity)
        {
            entries = new Dictionary<InPlaceSig, ManifestIndexEntry>(capacity);
        }

        public void Add(ManifestIndexEntry entry)
        {
            entries[entry.Entry] = entry;
        }

        public void UpdateNextEntryOffset(Signature entry, Signature nextEntry)
        {
            entries[new InPlaceSig(entry)].NextEntry = new InPlaceSig(nextEntry);
        }

        public bool TryGetValue(Signature entry, out ManifestIndexEntry result)
        {
            return entries.TryGetValue(new InPlaceSig(entry), out result);
        }
    }

    public class ManifestIndexEntry
    {
        public ManifestIndexEntry(Signature entry, long offsetInManifest, Signature nextEntry)
        {
            Entry = new InPlaceSig(entry);
            OffsetInManifest = offsetInManifest;
            NextEntry = new InPlaceSig(nextEntry);
        }

        public InPlaceSig Entry { get; private set; }

        public long OffsetInManifest { get; private set; }

        public InPlaceSig NextEntry { get; set; }
    }
}
