/*
 * Carries signatures and metadata from an earlier source manifest onto target manifest nodes whose
 * entries look unchanged. The source is converted once in the constructor through
 * T.Self.ConvertManifest and then looked up by path. MatchNode reuses data only when type, both
 * timestamps, short name, attributes and, for files, size are equal; MatchNopNode instead promotes
 * Nop directories to Add and copies their metadata outright, throwing MatchMakerException when the
 * source lacks them.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
    public partial class MatchMaker
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (MatchMaker));
        private readonly IManifest source;

        public MatchMaker(IStreamingManifest source)
        {
            this.source = T.Self.ConvertManifest(source);
        }
        
        // Finds matching file or directory from source, inserts signatures and metadata.
        public void MatchNode(ManifestNode targetNode)
        {
            var path = targetNode.Path;
            var sourceNode = source.GetNode(path);
            // Paths absent from the source are left untouched, so the target keeps the signatures
            // it already has.
            if(sourceNode == null) 
                return;

            MatchNode(targetNode, sourceNode);
        }

        // Match the NOP node with a real node from the source manifest, to handle metadata.
        public void MatchNopNode(ManifestNode targetNode)
        {
            // Only Nop directories are handled; files and nodes with any other operation return
            // unchanged.
            if (targetNode.Operation != ManifestOperation.Nop)
                return;
            if (targetNode.Type == EntryType.File)
                return;

            var sourceNode = source.GetNode(targetNode.Path);
            if(sourceNode == null)
                throw new MatchMakerException(string.Format("Failed to find source for NOP node: Path={0}", targetNode.Path));
            // The path exists in the source but as a file, so directory metadata cannot be copied.
            if (sourceNode.Type != targetNode.Type)
                throw new MatchMakerException("Found file instead of directory in source node");

            // Promoted to Add so the directory is written with the source's metadata; no timestamp
            // or attribute comparison happens here.
            targetNode.Operation = ManifestOperation.Add;
            targetNode.ShortName = sourceNode.ShortName;
            targetNode.MetaSignature = sourceNode.MetaSignature;
            targetNode.CreateTime = sourceNode.CreateTime;
            targetNode.ModifyTime = sourceNode.ModifyTime;
            targetNode.Attributes = sourceNode.Attributes;
            targetNode.EfsInfo = sourceNode.EfsInfo;
        }

        // Copies signatures and metadata from sourceNode into targetNode when the two entries match.
        public static void MatchNode(ManifestNode targetNode, ManifestNode sourceNode)
        {
            // A path that changed between file and directory has nothing to reuse.
            if (sourceNode.Type != targetNode.Type)
                return;
            // The types are already equal here, so both FileEntry casts hold in the file branch.
            if (targetNode.Type == EntryType.File)
                HandleFile((FileEntry)sourceNode, (FileEntry)targetNode);
            else
                HandleDirectory(sourceNode, targetNode);
        }

        private static void HandleFile(FileEntry sourceNode, FileEntry targetNode)
        {
            // Size first, then timestamps, short name and attributes; any difference leaves the
            // target's signatures as they were.
            if (MatchingFiles(sourceNode, targetNode))
            {
                targetNode.DataSignature = sourceNode.DataSignature;
                targetNode.MetaSignature = sourceNode.MetaSignature;
                targetNode.EfsInfo = sourceNode.EfsInfo;
            }
        }

        private static void HandleDirectory(ManifestNode sourceNode, ManifestNode targetNode)
        {
            if (MatchingNodes(sourceNode, targetNode))
            {
                targetNode.MetaSignature = sourceNode.MetaSignature;
                targetNode.EfsInfo = sourceNode.EfsInfo;
            }
        }

        private static bool MatchingFiles(FileEntry sourceEntry, FileEntry targetEntry)
        {
            return sourceEntry.Size == targetEntry.Size
                    &&
                    MatchingNodes(sourceEntry, targetEntry);
        }

        private static bool MatchingNodes(ManifestNode sourceEntry, ManifestNode targetEntry)
        {
            return
                    IsFileTimeEqual(sourceEntry.ModifyTime, targetEntry.ModifyTime)
                    &&
                    IsFileTimeEqual(sourceEntry.CreateTime, targetEntry.CreateTime)
                    &&
                    sourceEntry.ShortName == targetEntry.ShortName
                    &&
                    sourceEntry.Attributes == targetEntry.Attributes;
        }

        private static bool IsFileTimeEqual(System.Runtime.InteropServices.ComTypes.FILETIME t1,
                                            System.Runtime.InteropServices.ComTypes.FILETIME t2)
        {
            // FILETIME is compared as its two 32-bit halves, so equality is exact to the
            // 100-nanosecond tick.
            return t1.dwHighDateTime == t2.dwHighDateTime &&
                   t1.dwLowDateTime == t2.dwLowDateTime;
        }
    }
}
