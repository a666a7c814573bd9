/*
 * Collects inserted nodes into an in-memory Manifest instead of a stream. Each overload inserts a
 * copy of the node with the given operation, then overwrites on that copy the fields it was passed
 * and leaves the rest as copied. FinalizeManifest signs the result, and the unique id and totals
 * are read back from it.
 */
using System.Diagnostics;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    [DebuggerStepThrough]
    public class StreamingWriteManifest : IStreamingWriteManifest
    {
        /// <summary>
        /// Owned by this writer; Result hands out this same instance.
        /// </summary>
        private readonly Manifest result = new Manifest();

        public IManifest Result
        {
            get
            {
                return result;
            }
        }

        public void InsertNode(ManifestNode node, int source)
        {
            result.InsertDirectNodeCopy(node, node.Operation).Source = source;
        }

        public void InsertNode(ManifestNode node, ManifestOperation op)
        {
            result.InsertDirectNodeCopy(node, op);
        }

        public void InsertNode(ManifestNode node, ManifestContent content, int source)
        {
            ManifestNode insertedNode = result.InsertDirectNodeCopy(node, node.Operation);
            insertedNode.Content = content;
            insertedNode.Source = source;
        }

        public void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content)
        {
            result.InsertDirectNodeCopy(node, op).Content = content;
        }

        public void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content, uint priority)
        {
            ManifestNode insertedNode = result.InsertDirectNodeCopy(node, op);
            insertedNode.Content = content;
            insertedNode.Priority = priority;
        }

        /// <summary>
        /// The cast means this overload and InsertNodeDataOverride work only when the inserted copy
        /// is a FileEntry. For any other node the cast throws InvalidCastException after the insert
        /// into the result has already happened.
        /// </summary>
        public void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content, Signature dataSignature,
                               Signature metaSignature, uint priority, int source)
        {
            FileEntry insertedNode = (FileEntry) result.InsertDirectNodeCopy(node, op);
            insertedNode.Content = content;
            insertedNode.MetaSignature = metaSignature;
            insertedNode.DataSignature = dataSignature;
            insertedNode.Priority = priority;
            insertedNode.Source = source;
        }

        public void InsertNodeDataOverride(ManifestNode node, ManifestOperation op, ManifestContent content, Signature dataSignature)
        {
            FileEntry insertedNode = (FileEntry) result.InsertDirectNodeCopy(node, op);
            insertedNode.Content = content;
            insertedNode.DataSignature = dataSignature;
        }

        /// <summary>
        /// Works for any node type, because MetaSignature is set through ManifestNode.
        /// </summary>
        public void InsertNodeMetaOverride(ManifestNode node, ManifestOperation op, ManifestContent content, Signature metaSignature)
        {
            ManifestNode insertedNode = result.InsertDirectNodeCopy(node, op);
            insertedNode.Content = content;
            insertedNode.MetaSignature = metaSignature;
        }

        /// <summary>
        /// Signing is left to the Manifest; nothing is closed or written out here.
        /// </summary>
        public void FinalizeManifest()
        {
            result.SignManifest();
        }

        public Signature UniqueId
        {
            get { return result.UniqueIdentifier; }
        }

        public ulong TotalFileSize
        {
            get { return result.TotalFileSize; }
        }

        public ulong TotalEncryptedFileSize
        {
            get { return result.TotalEncryptedFileSize; }
        }

        public uint TotalEncryptedFileCount
        {
            get { return result.TotalEncryptedFileCount; }
        }

        public uint TotalDataCount
        {
            get { return result.TotalDataCount; }
        }

        public uint TotalFileCount
        {
            get { return result.TotalFileCount; }
        }

        /// <summary>
        /// Does nothing, because this writer holds no stream.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
