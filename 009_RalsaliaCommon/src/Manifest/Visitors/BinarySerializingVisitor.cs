/*
 * Serializes a fully built manifest tree to a stream by double dispatch: each node's Accept calls
 * back into the matching Visit overload. The manifest, each volume and each directory write their
 * node type, their children, and then an EndNode. A file is a single File node followed by its
 * data. The manifest totals are written right after the opening node, because the tree already
 * holds them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Ralsalia.Common.Manifest.Visitors
{
    [DebuggerStepThrough]
    public class BinarySerializingVisitor : IManifestVisitor
    {
        private readonly Stream outStream;
        private readonly BinaryManifestSerializer serializer = new BinaryManifestSerializer();

        public BinarySerializingVisitor(Stream outStream)
        {
            this.outStream = outStream;
        }

        /// <summary>
        /// Filled by the serializer as nodes are written; this list and EfsInfos are complete only
        /// once Visit has returned.
        /// </summary>
        public List<int> BaseImageIds
        {
            get { return serializer.BaseImages; }
        }

        public List<EfsInfo> EfsInfos
        {
            get { return serializer.EfsInfos; }
        }

        public void Visit(Manifest manifest)
        {
            // The cast selects the IManifest overload; without it this call would bind to itself
            // and recurse forever.
            Visit((IManifest) manifest);
        }

        public void Visit(IManifest manifest)
        {
            WriteNodeType(BinaryNodeType.Manifest);
            serializer.WriteManifestFields(outStream, manifest.UniqueIdentifier, manifest.TotalFileSize, manifest.TotalFileCount, manifest.TotalDataCount, manifest.TotalEncryptedFileSize, manifest.TotalEncryptedFileCount);
            ProcessChidren(manifest.Volumes);
            WriteNodeType(BinaryNodeType.EndNode);
        }

        public void Visit(VolumeEntry volume)
        {
            WriteNodeType(BinaryNodeType.Volume);
            serializer.WriteCommonData(outStream, volume);
            ProcessChidren(volume.Entries);
            WriteNodeType(BinaryNodeType.EndNode);
        }

        public void Visit(DirectoryEntry dir)
        {
            WriteNodeType(BinaryNodeType.Directory);
            serializer.WriteCommonData(outStream, dir);
            ProcessChidren(dir.Entries);
            WriteNodeType(BinaryNodeType.EndNode);
        }

        public void Visit(FileEntry file)
        {
            WriteNodeType(BinaryNodeType.File);
            serializer.WriteFileData(outStream, file);
        }

        private void ProcessChidren(IEnumerable<ManifestNode> children)
        {
            // Children are written in the order the collection enumerates them.
            foreach (ManifestNode node in children)
            {
                node.Accept(this);
            }
        }

        private void WriteNodeType(BinaryNodeType type)
        {
            serializer.WriteNodeType(type, outStream);
        }

    }
}
