/*
 * Re-roots a delta manifest under a mount point and sums it onto an existing manifest. A Volume
 * node in the delta becomes a chain of directories: the components of the mount-point start path
 * marked Both, followed by the components of the meta path marked Meta with a fixed signature.
 * Directory and file nodes are re-added beneath that chain at their original parent path minus its
 * first two characters. The rebuilt delta is then summed with ManifestOperations into a new
 * StreamingWriteManifest.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Server.Download.Drivers
{
    public class DriverManifestMerger : IDriverManifestMerger
    {
        /// <summary>
        /// Computed once from the default directory metadata and given to every meta-only directory
        /// of the mount chain.
        /// </summary>
        private static readonly Signature PresetMetaSignature = GetPresetMetaSignature();

        public StreamingWriteManifest SumManifests(IStreamingManifest manifest, IManifest delta,
                                          string mountPointStart, string mountPointMeta)
        {
            IManifest convertedDelta = new Manifest();
            string mountPointMetaEntry = StringUtils.ConcatPath(mountPointStart, mountPointMeta);

            foreach (ManifestNode node in delta)
            {
                // Worked out for every node but used only by the Directory and File cases. Those
                // cases look up this path with GetNode, and the Volume case is what builds it.
                string mountPointBase = GetMountPointBase(node.Path, mountPointMetaEntry);
                switch (node.Type)
                {
                    case EntryType.Volume:
                        AddMountPoint(convertedDelta, mountPointStart, mountPointMeta);
                        break;
                    case EntryType.Directory:
                        AddDirEntry(convertedDelta, node, mountPointBase);
                        break;
                    case EntryType.File:
                        AddFileEntry(convertedDelta, node, mountPointBase);
                        break;
                    default:
                        // Any entry type other than Volume, Directory or File aborts the merge.
                        throw new InvalidDataException();
                }
            }
            var sumResult = new StreamingWriteManifest();
            ManifestOperations.SumManifestDelta(sumResult, manifest, convertedDelta, null);
            return sumResult;
        }

        private static void AddDirEntry(IManifest convertedDelta, ManifestNode node, string mountPointBase)
        {
            ManifestNode nodeEntry = convertedDelta.GetNode(mountPointBase);
            DirectoryEntry dirEntry = nodeEntry.AddDirectoryEntry(node.Name);

            CopyCommonProperties(node, dirEntry);
        }

        private static void AddFileEntry(IManifest convertedDelta, ManifestNode node, string mountPointBase)
        {
            ManifestNode nodeEntry = convertedDelta.GetNode(mountPointBase);
            FileEntry fileEntry = nodeEntry.AddFileEntry(node.Name);

            SetFileProperties(node, fileEntry);
            CopyCommonProperties(node, fileEntry);
        }

        private static void SetFileProperties(ManifestNode node, FileEntry fileEntry)
        {
            // The node is cast to FileEntry, since only files carry a data signature and a size.
            fileEntry.DataSignature = ((FileEntry)node).DataSignature;
            fileEntry.Size = ((FileEntry)node).Size;
        }

        private static void AddMountPoint(IManifest manifest,
                string mountPointStart, string mountPointMeta)
        {
            string[] mountPointDirs = StringUtils.GetPathComponents(mountPointStart);
            
            // The first path component becomes the volume entry; each later component becomes a
            // nested directory.
            string mountPointPartition = mountPointDirs[0];
            VolumeEntry volumeEntry = manifest.AddVolume(mountPointPartition);
            volumeEntry.Content = ManifestContent.Both;

            EntryContainer currEntry = volumeEntry;
            for (int i = 1; i < mountPointDirs.Length; i++)
            {
                DirectoryEntry dirEntry = AddDirectoryToNode(currEntry, mountPointDirs[i]);
                dirEntry.Content = ManifestContent.Both;
                currEntry = dirEntry;
            }

            string[] metaEntryDirs = StringUtils.GetPathComponents(mountPointMeta);
            for (int i = 0; i < metaEntryDirs.Length; i++)
            {
                DirectoryEntry newDirEntry = AddDirectoryToNode(currEntry, metaEntryDirs[i]);
                
                // Meta-path directories overwrite the Both that AddDirectoryToNode set, and they
                // carry only the preset metadata signature.
                newDirEntry.Content = ManifestContent.Meta;
                newDirEntry.Attributes = FileAttributes.Directory;
                newDirEntry.MetaSignature = PresetMetaSignature;
                currEntry = newDirEntry;
            }
        }

        private static Signature GetPresetMetaSignature()
        {
            return SignatureCalc.CalculateSignature(MetaData.DefaultDirMetaData);
        }

        private static DirectoryEntry AddDirectoryToNode(ManifestNode parent, string name)
        {
            DirectoryEntry dirEntry = parent.AddDirectoryEntry(name);
            dirEntry.Content = ManifestContent.Both;
            return dirEntry;
        }

        private static string GetMountPointBase(string path, string mountPoint)
        {
            string parentPath = StringUtils.GetParentPath(path);
            // Drops the first two characters of the parent path, so a parent of C:\Windows\inf
            // becomes \Windows\inf before it is joined to the mount point. A null or empty parent
            // is passed through unchanged.
            string parentPathWithoutDrive = !String.IsNullOrEmpty(parentPath) ? parentPath.Substring(2) : parentPath;
            return StringUtils.ConcatPath(mountPoint, parentPathWithoutDrive);
        }

        private static void CopyCommonProperties(ManifestNode src, ManifestNode dst)
        {
            dst.Attributes = src.Attributes;
            dst.CreateTime = src.CreateTime;
            dst.MetaSignature = src.MetaSignature;
            dst.ModifyTime = src.ModifyTime;
            dst.Operation = src.Operation;
            dst.Priority = src.Priority;
            dst.ShortName = src.ShortName;
            dst.Source = src.Source;
        }
    }
}
