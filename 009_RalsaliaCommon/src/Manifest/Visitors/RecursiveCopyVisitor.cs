using System;

namespace Ralsalia.Common.Manifest.Visitors
{
    /// <summary>
    /// Copies a node with its whole subtree under the given parent, giving every copy the given
    /// operation. Like DirectCopyVisitor, it cannot copy a Manifest.
    /// </summary>
    internal class RecursiveCopyVisitor : IManifestVisitor
    {
        private readonly ManifestNode parent;
        private readonly ManifestOperation op;

        public RecursiveCopyVisitor(ManifestNode parent, ManifestOperation op)
        {
            this.parent = parent;
            this.op = op;
        }

        public void Visit(Manifest manifest)
        {
            throw new NotSupportedException("A manifest cannot be copied by this visitor.");
        }

        public void Visit(VolumeEntry volume)
        {
            Copy(volume);
        }

        public void Visit(DirectoryEntry dir)
        {
            Copy(dir);
        }

        public void Visit(FileEntry file)
        {
            Copy(file);
        }

        private void Copy(ManifestNode node)
        {
            ManifestNode copy = parent.AddDirectCopy(node);
            copy.Operation = op;
            foreach (ManifestNode child in node.Entries)
            {
                copy.AddRecursiveCopy(child, op);
            }
        }
    }
}
