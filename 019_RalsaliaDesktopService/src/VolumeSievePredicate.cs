/*
 * Collects the lowercased first letter of every Volume node in the manifest. A node counts as
 * irrelevant when its path starts with a letter not in that list.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    public class VolumeSievePredicate : IVolumeSievePredicate
    {
        private System.Collections.Generic.List<char> lowerVolumesInCvd = new System.Collections.Generic.List<char>();

        public VolumeSievePredicate(IStreamingManifest manifest)
        {
            foreach (ManifestNode node in manifest)
            {
                if (node.Type == EntryType.Volume)
                {
                    lowerVolumesInCvd.Add(System.Char.ToLowerInvariant(node.Name[0]));
                }
            }
        }

        public bool IsIrrelevant(ManifestNode node)
        {
            // Ignores case, so a path "C:\x" matches a volume named "c:".
            char volume = System.Char.ToLowerInvariant(node.Path[0]);
            return !lowerVolumesInCvd.Contains(volume);
        }
    }
}
