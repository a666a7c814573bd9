/*
 * Adds, under the parent given to the constructor, one new node that copies a visited source node,
 * and exposes it through CreatedNode. Volumes are added through the parent cast to Manifest;
 * directories and files go through the parent's own add methods. Each copy then receives the
 * source's shared metadata, and files also get their size and data signature.
 */
using System;

namespace Ralsalia.Common.Manifest.Visitors
{
    /// <summary>
    /// This is a visitor implementation that allows copying original nodes as copies.
    /// Normally, it's suitable for clone functionality. Trying to Visit a Manifest would throw an exception.
    /// </summary>
    internal class DirectCopyVisitor : IManifestVisitor
    {
        /// <summary>
        /// Target that each Visit adds the copy under; it is not the source node's parent.
        /// </summary>
        private readonly ManifestNode parent;
        /// <summary>
        /// Stays null until a Visit succeeds and then holds the last node created.
        /// </summary>
        public ManifestNode CreatedNode
        {
            get;
            private set;
        }

        public DirectCopyVisitor(ManifestNode parent)
        {
            this.parent = parent;
        }

        public void Visit(Manifest manifest)
        {
            throw new NotSupportedException("A manifest cannot be copied by this visitor.");
        }

        public void Visit(VolumeEntry volume)
        {
            // The cast throws InvalidCastException when the parent is not a Manifest.
            var newVolume = ((Manifest) parent).AddVolume(volume.Name);
            CopyCommonFields(volume, newVolume);
            CreatedNode = newVolume;
        }

        public void Visit(DirectoryEntry dir)
        {
            var newDir = parent.AddDirectoryEntry(dir.Name);
            CopyCommonFields(dir, newDir);
            CreatedNode = newDir;
        }

        public void Visit(FileEntry file)
        {
            var newFile = parent.AddFileEntry(file.Name);
            CopyCommonFields(file, newFile);
            newFile.Size = file.Size;
            newFile.DataSignature = file.DataSignature;
            CreatedNode = newFile;
        }

        /// <summary>
        /// Copies only metadata common to every node kind; children of the source are not copied.
        /// </summary>
        private static void CopyCommonFields(ManifestNode srcNode, ManifestNode newNode)
        {
            newNode.MetaSignature = srcNode.MetaSignature;
            newNode.Content = srcNode.Content;
            newNode.CreateTime = srcNode.CreateTime;
            newNode.ModifyTime = srcNode.ModifyTime;
            newNode.ShortName = srcNode.ShortName;
            newNode.Attributes = srcNode.Attributes;
            newNode.Priority = srcNode.Priority;
            newNode.Source = srcNode.Source;
            newNode.ExtraInfo = srcNode.ExtraInfo;
        }                
    }
}
