using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
    /// <summary>
    /// Turns manifest nodes into a sequence of streams to send. A file with data yields its data
    /// stream first and then its meta stream from the same node.
    /// </summary>
    public class ManifestSupplierQueue
        : ISupplierQueue
    {
        protected IEnumerator<ManifestNode> manifestIterator;	// Current supplied node
        private SuppliedStreamInfo currentInfo;

        /// <summary>
        /// Set after a data stream is produced, so the next Dequeue looks at the same node's meta
        /// before moving on.
        /// </summary>
        private bool stayOnNode;    // Used when a node has both meta and data streams

        public ManifestSupplierQueue(IEnumerator<ManifestNode> manifestIterator)
        {
            this.manifestIterator = manifestIterator;
        }

        #region ISupplierQueue Members

        /// <summary>
        /// Loads the first item; until then Peek returns null.
        /// </summary>
        public void Init()
        {
            Dequeue();
        }

        public SuppliedStreamInfo Peek()
        {
            return currentInfo;
        }

        public virtual void Dequeue()
        {
            /*
             * Three states: Dir meta, File meta + data, Symlink meta
             */

            if(stayOnNode)
            {
                stayOnNode = false;

                ManifestNode entry = manifestIterator.Current;
                // If the node has no meta, processing falls through to the next node.
                if (ShouldCreateMetaStream(entry))
                {
                    PrepareMetaStreamInfo(entry);

                    return;
                }
            }

            while (manifestIterator.MoveNext())
            {
                ManifestNode entry = manifestIterator.Current;
                if(SkipNode(entry))
                    continue;

                if(ShouldCreateDataStream(entry))
                {
                    FileEntry file = (FileEntry)entry;
                    currentInfo = new SuppliedStreamInfo(file.Path, file.DataSignature, file.Size, true, false, file.Source);

                    // Next node, if it exists, will not be skipped
                    stayOnNode = true;
                    return;
                }

                PrepareMetaStreamInfo(entry);
                return;
            }
            // Null means the manifest is used up, and Peek returns null from then on.
            currentInfo = null;
        }


        /// <summary>
        /// SupplierDevices hook. We can't assume that since the node is supplied, it's valid. Operation may not be the one that was meant when creating the manifest.
        /// Don't forget to call back to the base class.
        /// </summary>
        /// <param name="currentNode"></param>
        /// <returns></returns>
        protected virtual bool SkipNode(ManifestNode currentNode)
        {
            // Nodes with no content, and nodes being removed or moved, never produce streams.
            return currentNode.IsContentNone() || ManifestOperation.Delete == currentNode.Operation || ManifestOperation.MovedToBi == currentNode.Operation;
        }

        /// <summary>
        /// Hook for customer option. Doesn't have to call the base class.
        /// </summary>
        /// <param name="currentNode"></param>
        /// <returns></returns>
        protected virtual bool ShouldCreateDataStream(ManifestNode currentNode)
        {
            return EntryType.File == currentNode.Type && currentNode.IsContentData();
        }

        /// <summary>
        /// Hook for customer option. There's a customer reason not to supply an empty dir's meta.
        /// Therefore, don't forget to call back to the base class.
        /// </summary>
        /// <param name="currentNode"></param>
        /// <returns></returns>
        protected virtual bool ShouldCreateMetaStream(ManifestNode currentNode)
        {
            return currentNode.IsContentMeta();
        }

        private void PrepareMetaStreamInfo(ManifestNode currentNode)
        {
            // Symlinks and any other non-file nodes are sent as directory meta.
            bool isDir = EntryType.File != currentNode.Type;  // Every non-file node is treated as a dir
            // Meta streams always have size 0.
            currentInfo = new SuppliedStreamInfo(currentNode.Path, currentNode.MetaSignature, 0, false, isDir, currentNode.Source);
        }

        public void Shuffle()
        {
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            manifestIterator.Dispose();
        }

        #endregion
    }
}
