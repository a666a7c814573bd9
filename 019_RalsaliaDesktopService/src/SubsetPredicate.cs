/*
 * Tests whether a manifest node matches the same-path entry of a reference manifest, which is
 * converted once at construction. Path, type and meta signature must all agree, and files must
 * also share a data signature.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class SubsetPredicate : ISubsetPredicate
    {
        private readonly IManifest sieveManifest;

        public SubsetPredicate(IStreamingManifest manifest)
        {
            sieveManifest = T.Self.ConvertManifest(manifest);
        }

        public bool IsInManifest(ManifestNode node)
        {
            var sieveNode = sieveManifest.GetNode(node.Path);

            if (sieveNode == null)
            {
                return false;
            }

            if (sieveNode.Type != node.Type)
            {
                return false;
            }

            if (sieveNode.MetaSignature != node.MetaSignature)
            {
                return false;
            }

            // Both types are equal at this point, so the FileEntry casts hold; non-file entries
            // such as directories match on meta signature alone.
            return sieveNode.Type != EntryType.File || CompareFilesSignature((FileEntry)node, (FileEntry)sieveNode);
        }

        public bool IsNotInManifest(ManifestNode node)
        {
            return !IsInManifest(node);
        }

        private bool CompareFilesSignature(FileEntry file, FileEntry sieveFile)
        {
            return file.DataSignature == sieveFile.DataSignature;
        }
    }
}
