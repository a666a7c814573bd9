/*
 * Writes a manifest tree to a binary file one node at a time, as the nodes arrive, instead of
 * building it in memory first. Callers must insert nodes depth first, with sibling names rising
 * case-insensitively. Each insert closes the open volumes and directories that are not on the new
 * node's path, writes any missing ancestors, then writes the node itself. A ManifestSigner is told
 * of every node written and accumulates the unique id and totals. FinalizeManifest closes every
 * open container, writes those totals into the header area skipped at start-up, and disposes the
 * stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest.Visitors;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    [DebuggerStepThrough]
    public class BinaryStreamingWriteManifest: IStreamingWriteManifest
    {
        /// <summary>
        /// Told of every node written, including ancestors created implicitly, and accumulates the
        /// unique id and totals that the properties expose and FinalizeManifest writes.
        /// </summary>
        private readonly ManifestSigner signer = new ManifestSigner();
        /// <summary>
        /// Names of the volumes and directories still open in the stream, outermost at index 0;
        /// each entry still owes one EndNode.
        /// </summary>
        private readonly IndexibleStack<string> currentPath = new IndexibleStack<string>();
        private readonly BinaryManifestSerializer serializer = new BinaryManifestSerializer();

        private StreamWrapper stream;
        /// <summary>
        /// Name of the last node written or closed at the current depth; the next node at that
        /// depth must sort after it.
        /// </summary>
        private string lastNodeName = String.Empty;
        private bool disposed;

        public BinaryStreamingWriteManifest(IFileCreator fileSystem, string manifestPath, bool useBufferedStream)
        {
            // The header is written as soon as the file is created, so nodes can be inserted
            // directly after construction.
            Initialize(fileSystem.CreateFile(FileProperties.DiskOnly(manifestPath), FileStreamFlags.NonSis), useBufferedStream);
        }

        public BinaryStreamingWriteManifest(IFileCreator fileSystem, string manifestPath)
            : this(fileSystem, manifestPath, true)
        {
        }

        private void Initialize(IFileStream internalStream, bool useBufferedStream)
        {
            IFileStream str = internalStream;
            stream = new StreamWrapper(str);

            // Write header
            BinaryManifestWriter.WriteHeader(stream);
            serializer.WriteNodeType(BinaryNodeType.Manifest, stream);
            // Skips 512 bytes instead of writing the manifest totals, which are not known yet;
            // FinalizeManifest later seeks back to offset 9 and writes them once every node has
            // been processed.
            stream.Seek(512L, SeekOrigin.Current);
        }

        #region Insert methods

        /// <summary>
        /// The shorter overloads fill every argument they lack from the node itself and pass a
        /// default data signature, which the main overload replaces with a file's own
        /// DataSignature.
        /// </summary>
        public void InsertNode(ManifestNode node, int source)
        {
            InsertNode(node, node.Operation, node.Content, default(Signature), node.MetaSignature, node.Priority, source);
        }

        public void InsertNode(ManifestNode node, ManifestOperation op)
        {
            InsertNode(node, op, node.Content, default(Signature), node.MetaSignature, node.Priority, node.Source);
        }

        public void InsertNode(ManifestNode node, ManifestContent content, int source)
        {
            InsertNode(node, node.Operation, content, default(Signature), node.MetaSignature, node.Priority, source);
        }

        public void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content)
        {
            InsertNode(node, op, content, default(Signature), node.MetaSignature, node.Priority, node.Source);
        }

        public void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content, uint priority)
        {
            InsertNode(node, op, content, default(Signature), node.MetaSignature, priority, node.Source);
        }

        /// <summary>
        /// For volumes and directories dataSignature is not used, and the node stays open on
        /// currentPath until a later node leaves its path; files are written whole and never
        /// pushed, so they need no EndNode.
        /// </summary>
        public void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content, Signature dataSignature,
                               Signature metaSignature, uint priority, int source)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("BinaryStreamingWriteManifest", "The manifest writer has already been disposed or finalized.");
            }

            // This must run before the order check: closing containers sets lastNodeName to the
            // closed name and opening ancestors resets it, so the check compares the node with its
            // preceding sibling.
            PrepareForNode(node);
            CheckNodeCorrectOrder(node);

            switch (node.Type)
            {
                case EntryType.Volume:
                    WriteCommonContainerNode(node, BinaryNodeType.Volume, op, content, metaSignature, priority, source);
                    signer.ProcessVolume(node, op, content, metaSignature, source);
                    break;
                case EntryType.Directory:
                    WriteCommonContainerNode(node, BinaryNodeType.Directory, op, content, metaSignature, priority, source);
                    signer.ProcessDir(node, op, content, metaSignature, source);
                    break;
                case EntryType.File:
                    serializer.WriteNodeType(BinaryNodeType.File, stream);
                    FileEntry file = (FileEntry) node;

                    // A default signature means no override, so the file's stored DataSignature is
                    // both written and passed to the signer.
                    if (dataSignature.IsNull)
                    {
                        dataSignature = file.DataSignature;
                    }
                    serializer.WriteFileData(stream, file, op, content, dataSignature, metaSignature, priority, source);
                    // A file is not pushed, so its name becomes the baseline that the next sibling
                    // must exceed.
                    lastNodeName = file.Name;

                    signer.ProcessFile(file, op, content, metaSignature, dataSignature, source);
                    break;
                default:
                    throw new ArgumentException("Invalid node type inserted to manifest.");
            }
        }

        /// <summary>
        /// Replaces only the data signature; the meta signature, priority and source come from the
        /// node.
        /// </summary>
        public void InsertNodeDataOverride(ManifestNode node, ManifestOperation op, ManifestContent content, Signature dataSignature)
        {
            InsertNode(node, op, content, dataSignature, node.MetaSignature, node.Priority, node.Source);
        }

        /// <summary>
        /// Replaces only the meta signature; a file's data signature still comes from the file
        /// itself.
        /// </summary>
        public void InsertNodeMetaOverride(ManifestNode node, ManifestOperation op, ManifestContent content, Signature metaSignature)
        {
            InsertNode(node, op, content, default(Signature), metaSignature, node.Priority, node.Source);
        }

        /// <summary>
        /// Walks the open path and the node's path parts together until they differ, closes the
        /// open containers from that depth down, and then creates the ancestors still missing.
        /// Example: with [C:, a] open and node parts [C:, b, f], index 1 differs, so one EndNode
        /// closes a and sets lastNodeName to a; then 3 - 1 - 1 = 1 ancestor, b, is written before
        /// f.
        /// </summary>
        private void PrepareForNode(ManifestNode node)
        {
            string[] pathParts = node.PathParts;
            int nodeI = 0;
            for (; nodeI < currentPath.Count; nodeI++)
            {
                // A node shallower than the open path also closes the deeper containers.
                if (nodeI >= pathParts.Length ||
                    !StringUtils.EqualsIgnoreCase(pathParts[nodeI], currentPath[nodeI]))
                {
                    CloseNodes(nodeI);
                    break;
                }
            }
            CreateParents(node, pathParts.Length - nodeI - 1);
        }

        /// <summary>
        /// Recurses before writing, so the outermost missing ancestor is written first and each
        /// parent is already open when its child is written.
        /// </summary>
        private void CreateParents(ManifestNode node, int gensToCreate)
        {
            if (gensToCreate == 0)
            {
                return;
            }

            ManifestNode parent = node.Parent;
            CreateParents(parent, gensToCreate - 1);
            CheckNodeCorrectOrder(parent);

            switch (parent.Type)
            {
                case EntryType.Volume:
                    // Implicit ancestors are written with the Nop operation but reported to the
                    // signer as CretaeParents; their content, meta signature, priority and source
                    // come from the ancestor itself.
                    WriteCommonContainerNode(parent, BinaryNodeType.Volume, ManifestOperation.Nop, parent.Content, parent.MetaSignature, parent.Priority, parent.Source);
                    signer.ProcessVolume(parent, ManifestOperation.CretaeParents, parent.Content, parent.MetaSignature, parent.Source);
                    break;
                case EntryType.Directory:
                    WriteCommonContainerNode(parent, BinaryNodeType.Directory, ManifestOperation.Nop, parent.Content, parent.MetaSignature, parent.Priority, parent.Source);
                    signer.ProcessDir(parent, ManifestOperation.CretaeParents, parent.Content, parent.MetaSignature, parent.Source);
                    break;
                // Only volumes and directories can be ancestors; any other type throws.
                default:
                    throw new ArgumentException("Invalid node type inserted to manifest.");
            }
        }

        private void CheckNodeCorrectOrder(ManifestNode node)
        {
            // The comparison ignores case and a result of zero also throws, so repeated siblings
            // and siblings that differ only in case are both rejected.
            if (StringUtils.CompareIgnoreCase(lastNodeName, node.Name) >= 0)
            {
                // The Data entries hold both names and the path, so the insert that broke the
                // order can be identified.
                throw new ArgumentException("The given node was unordered.")
                          {
                              Data =
                              {
                                  {"lastNodeName", lastNodeName}, 
                                  {"currentNodeName", node.Name}, 
                                  {"currentNodePath", node.Path}
                              }
                          };
            }
        }

        private void WriteCommonContainerNode(ManifestNode node, BinaryNodeType type, ManifestOperation op, ManifestContent content, Signature metaSignature, uint priority, int source)
        {
            serializer.WriteNodeType(type, stream);
            serializer.WriteCommonData(stream, node, op, content, metaSignature, priority, source);
            // The container stays open until CloseNodes pops it, and its children are compared
            // against a fresh baseline.
            currentPath.Push(node.Name);
            lastNodeName = String.Empty;
        }

        #endregion

        /// <summary>
        /// Closes every open container and then the manifest node itself, seeks to offset 9 and
        /// writes the signer's totals, fixes the header with the base images and EFS info the
        /// serializer gathered, and then disposes; any later insert throws ObjectDisposedException.
        /// </summary>
        public void FinalizeManifest()
        {
            CloseNodes(0);
            serializer.WriteNodeType(BinaryNodeType.EndNode, stream);

            stream.Seek(9L, SeekOrigin.Begin);
            serializer.WriteManifestFields(stream, signer.UniqueId, signer.TotalFileSize, signer.TotalFileCount, signer.TotalDataCount, signer.TotalEncryptedSize, signer.TotalEncryptedFileCount);
            BinaryManifestWriter.FixHeader(stream, serializer.BaseImages, serializer.EfsInfos);
            Dispose();
        }

        /// <summary>
        /// This and the other totals reflect only the nodes processed so far, because the signer
        /// adds to them on each insert.
        /// </summary>
        public Signature UniqueId
        {
            get { return signer.UniqueId; }
        }

        public ulong TotalFileSize
        {
            get { return signer.TotalFileSize; }
        }

        public ulong TotalEncryptedFileSize
        {
            get { return signer.TotalEncryptedSize; }
        }

        public uint TotalEncryptedFileCount
        {
            get { return signer.TotalEncryptedFileCount; }
        }

        public uint TotalDataCount
        {
            get { return signer.TotalDataCount; }
        }

        public uint TotalFileCount
        {
            get { return signer.TotalFileCount; }
        }

        /// <summary>
        /// Disposes the stream only once; it writes no EndNodes or totals, which only
        /// FinalizeManifest does.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                stream.Dispose();
                disposed = true;
            }
        }

        #region Helper methods

        /// <summary>
        /// Writes one EndNode for each open container deeper than stopLen and leaves the last
        /// popped name in lastNodeName, so the next sibling must sort after the container just
        /// closed; CloseNodes(0) closes them all.
        /// </summary>
        private void CloseNodes(int stopLen)
        {
            while (currentPath.Count > stopLen)
            {
                serializer.WriteNodeType(BinaryNodeType.EndNode, stream);
                lastNodeName = currentPath.Pop();
            }
        }
        #endregion
    }
}
