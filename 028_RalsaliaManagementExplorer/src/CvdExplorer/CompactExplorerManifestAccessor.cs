/*
 * Loads a compact binary manifest into memory and answers explorer queries against it: what kind
 * of entry a path is, the details of a file, and the listing of a directory. The constructor reads
 * the header and then walks every node once. For each full path it records a hashed key, the
 * node's byte offset and a link to the next sibling at the same depth. Queries hash the requested
 * path, seek the shared stream to the stored offset and decode only that node. A listing follows
 * the sibling links from the first child until a link is empty. Every public query locks the
 * instance because all of them move the one stream position.
 */
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    public class CompactExplorerManifestAccessor : IExplorerManifestAccessor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CompactExplorerManifestAccessor));

        private readonly Signature manifestSignature;
        private readonly long manifestSize;
        /// <summary>
        /// Holds the whole manifest, and every read and seek in this class goes through it, so its
        /// position is state shared by all calls.
        /// </summary>
        private readonly MemoryStream dataStream;
        private readonly IBinaryManifestEntryReader entryReader;
        private readonly SignatureCalc signatureCalc;
        /// <summary>
        /// Scratch target for fields that are read only to move the stream past them; its contents
        /// are never returned.
        /// </summary>
        private readonly FileEntry dummyEntry;
        /// <summary>
        /// Maps the signature of each normalized full path to its node offset and next-sibling
        /// signature; BuildIndex fills it and later calls only read it.
        /// </summary>
        private ManifestIndex entryIndex;

        public CompactExplorerManifestAccessor(byte[] manifestData)
        {
            dataStream = new MemoryStream(manifestData);
            entryReader = new BinaryManifestReader().CreateEntryReader(dataStream);
            signatureCalc = new SignatureCalc();
            dummyEntry = new FileEntry();

            // Reading the header leaves the stream at the first node, which is where BuildIndex
            // starts walking.
            IManifest header = entryReader.ReadManifestHeader(dataStream);
            manifestSignature = header.UniqueIdentifier;
            manifestSize = manifestData.Length;
            BuildIndex(header.TotalFileCount);
        }

        /// <summary>
        /// Builds an index of all the entries in the compact manifest. The index maps the hash of the fullpath to the offset of the entry,
        /// so retrieving a node is an O(1) operation. This is done by iterating over all entries and remembering the full path, then when we get to the
        /// end of a directory we remeber the epected offset of the next directory, to make it easier to enumerate directories.
        /// </summary>
        /// <param name="sizeHint">Hint at the number of pvd entries so to initialize manifest index in the right size</param>
        private void BuildIndex(long sizeHint)
        {
            logger.TraceFormat("Building manifest index, total size: {0}", sizeHint);
            // Capacity is the hint divided by 0.9 and rounded up, so a header count of 900 files
            // gives 1000 slots.
            entryIndex = new ManifestIndex((int)Math.Ceiling(sizeHint / 0.9f));

            // Full paths of the directories open at the current position, with the innermost on
            // top.
            Stack<string> pathQueue = new Stack<string>();
            // Full path of the last entry seen at the current depth, whose next-sibling link is
            // filled in by the next entry at that depth; null right after a directory opens.
            string prevEntry = null;
            while (dataStream.Position < dataStream.Length)
            {
                // The offset is taken before the type is read, so a later seek to it lets a reader
                // re-read the node's type, name and fields in order.
                long offset = dataStream.Position;
                BinaryNodeType nextNodeType = ReadNextType();
                // Pop directories until we close a directory
                while (nextNodeType == BinaryNodeType.EndNode)
                {
                    if (pathQueue.Count == 0)
                    {
                        // We read all lines
                        logger.TraceFormat("Manifest index complete");
                        return;
                    }

                    // Closing a directory makes it the previous entry again, so the next node is
                    // linked as its following sibling. Example: Start A, Name x, Name y, EndNode,
                    // Name z links x to y and A to z, while y keeps an empty link that ends A's
                    // listing.
                    prevEntry = pathQueue.Pop();
                    // The offset is refreshed after each EndNode so the index records where the
                    // next real node begins.
                    offset = dataStream.Position;
                    nextNodeType = ReadNextType();
                }

                string nextName = ReadNextName();
                string fullPath = BuildFullPath(pathQueue, nextName);
                AddToIndex(fullPath, offset);
                // Processing consumes the rest of the node, so the loop resumes at the next node's
                // type.
                ProcessNextNode(fullPath, nextNodeType, pathQueue, ref prevEntry);
            }
        }

        /// <summary>
        /// Moves the stream past the body of one node and keeps the sibling chain; any type other
        /// than a volume, directory or file marker stops construction with InvalidDataException.
        /// </summary>
        private void ProcessNextNode(string fullPath, BinaryNodeType nextNodeType, Stack<string> pathQueue, ref string prevEntry)
        {
            switch (nextNodeType)
            {
                case BinaryNodeType.Volume:
                case BinaryNodeType.Start:
                case BinaryNodeType.StartArchived:
                    // Directory-like nodes carry only the common fields; they go into the scratch
                    // entry and are discarded.
                    entryReader.ReadCommonFields(dataStream, dummyEntry);
                    UpdatePrevEntry(prevEntry, fullPath);
                    // A directory that has just opened has no previous child, so its first child
                    // is linked to nothing before it.
                    prevEntry = null;
                    pathQueue.Push(fullPath);
                    break;

				case BinaryNodeType.Name:
					entryReader.ReadFileEntry(dataStream, dummyEntry);
					UpdatePrevEntry(prevEntry, fullPath);
					// A file stays the previous entry until a sibling follows or its directory
					// closes.
					prevEntry = fullPath;
					break;

				default:
					throw new InvalidDataException(string.Format("Unexpected type in streamed manifest ({0}).", nextNodeType));
            }
        }

        private static string BuildFullPath(Stack<string> pathQueue, string name)
        {
            // At the top level no directory is open, so the name is joined to an empty string, the
            // same form ListAllChildren builds for the root.
            string currentDir = pathQueue.Count == 0 ? string.Empty : pathQueue.Peek();
            return StringUtils.ConcatPath(currentDir, name);
        }

        private void AddToIndex(string fullPath, long offset)
        {
            Signature prevEntry = GetSignature(fullPath);
            // The next-sibling link starts empty and is set later only if another entry follows at
            // the same depth.
            entryIndex.Add(new ManifestIndexEntry(prevEntry, offset, Signature.EmptySignature));
        }

        private void UpdatePrevEntry(string prevEntry, string fullPath)
        {
            // Null means the new entry is the first child of its directory, so there is nothing to
            // link.
            if (prevEntry != null)
            {
                Signature entry = GetSignature(prevEntry);
                Signature newNext = GetSignature(fullPath);
                entryIndex.UpdateNextEntryOffset(entry, newNext);
            }
        }

        #region IExplorerManifestAccessor

        public Signature ManifestSignature
        {
            get
            {
                return manifestSignature;
            }
        }

        public long ManifestSize
        {
            get
            {
                return manifestSize;
            }
        }

        public DirContentsWithArchiveInfo GetDirectoryContents(Pvd cvd, ArchiveInfo archiveInfo, string path)
        {
            // The lock keeps each seek-then-read sequence whole, since every query moves the same
            // stream position.
            lock (this)
            {
                SeekToNode(cvd, path, ServerEventMajorCode.EXPLORER_LIST_CONTENTS_FAILED);
                // After this the stream sits at the first child's type, or at the directory's
                // closing EndNode when it has no children.
                SkipRootNode(cvd, path);
                BinaryNodeType nextNodeType = ReadNextType();
                if (nextNodeType == BinaryNodeType.EndNode)
                {
                    // No children
                    return new DirContentsWithArchiveInfo(archiveInfo, new ManagementFileSystemElementInfo[0]);
                }

                // Only the first child's name is read: its path signature heads the sibling chain
                // that ListAllChildren follows through the index.
                string firstChildName = ReadNextName();
                return ListAllChildren(cvd, archiveInfo, path, firstChildName);
            }
        }

        public EntryType GetEntryType(Pvd cvd, ArchiveInfo archiveInfo, string path)
        {
            lock (this)
            {
                SeekToNode(cvd, path, ServerEventMajorCode.EXPLORER_GET_ENTRY_TYPE_FAILED);
                BinaryNodeType type = ReadNextType();
                EntryType result = EntryType.File;
                switch (type)
                {
                    // An EndNode at the sought position means there is no entry to classify, which
                    // is reported as path not found.
                    case BinaryNodeType.EndNode:
                        ThrowPathNotFound(cvd, path, ServerEventMajorCode.EXPLORER_GET_ENTRY_TYPE_FAILED);
                        break;

                    case BinaryNodeType.Volume:
                        result = EntryType.Volume;
                        break;

                    case BinaryNodeType.Start:
                        result = EntryType.Directory;
                        break;

                    case BinaryNodeType.StartArchived:
                        result = EntryType.ArchivedDirectory;
                        break;

                    case BinaryNodeType.Name:
                        result = EntryType.File;
                        break;

                    default:
                        ThrowPathNotFound(cvd, path, ServerEventMajorCode.EXPLORER_GET_ENTRY_TYPE_FAILED);
                        break;
                }

                return result;
            }
        }

        public ManagementFileInfo GetFileInfo(Pvd cvd, ArchiveInfo archiveInfo, string path)
        {
            lock (this)
            {
                SeekToNode(cvd, path, ServerEventMajorCode.EXPLORER_GET_ENTRY_TYPE_FAILED);
                BinaryNodeType type = ReadNextType();
                // Only file nodes have file info; a directory or volume here is reported as not
                // found, so only file nodes reach the cast below.
                if (type != BinaryNodeType.Name)
                {
                    ThrowPathNotFound(cvd, path, ServerEventMajorCode.EXPLORER_GET_ENTRY_TYPE_FAILED);
                }

                return (ManagementFileInfo)ParseManifestNode(type);
            }
        }

        #endregion

        /// <summary>
        /// Leaves the stream at the type of the path's node, or just after the header for the root;
        /// a path missing from the index raises a fault with the caller's error code.
        /// </summary>
        private void SeekToNode(Pvd cvd, string path, ServerEventMajorCode errorCode)
        {
            if (IsRoot(path))
            {
                // Seek to the begining of the stream, read the header and return as we are already at the root
                Seek(0);
                // The root has no index entry, so the stream start is checked and the header
                // re-read to move past it.
                AbstractBinaryManifestEntryReader.CheckStreamStart(dataStream);
                entryReader.ReadManifestHeader(dataStream);
            }
            else
            {
                ManifestIndexEntry entry;
                // The lookup uses the same normalized signature as BuildIndex, so paths that
                // differ only in letter case find the same entry.
                if (!entryIndex.TryGetValue(GetSignature(path), out entry))
                {
                    ThrowPathNotFound(cvd, path, errorCode);
                }

                Seek(entry.OffsetInManifest);
            }
        }

        /// <summary>
        /// Consumes the type, name and common fields of the directory node found by SeekToNode, so
        /// the next read is its first child or its closing EndNode; the root is skipped because the
        /// header read already passed it.
        /// </summary>
        private void SkipRootNode(Pvd cvd, string path)
        {
            if (IsRoot(path))
            {
                // No need to skip the root node
                return;
            }

            BinaryNodeType type = ReadNextType();
            // A file cannot be listed, so a file node at this path is reported as path not found.
            if (type == BinaryNodeType.Name)
            {
                ThrowPathNotFound(cvd, path, ServerEventMajorCode.EXPLORER_LIST_CONTENTS_FAILED);
            }

            ReadNextName();
            entryReader.ReadCommonFields(dataStream, dummyEntry);
        }

        private DirContentsWithArchiveInfo ListAllChildren(Pvd cvd, ArchiveInfo archiveInfo, string rootPath, string firstChild)
        {
            List<ManagementFileSystemElementInfo> fileElements = new List<ManagementFileSystemElementInfo>();
            // The path is built from the listed directory and the child's name as in BuildIndex,
            // so the first child's signature is in the index.
            Signature nextSignature = GetSignature(StringUtils.ConcatPath(rootPath, firstChild));
            // Used only in the warning below, to name the last child listed before a link that
            // cannot be resolved.
            string currName = "<NULL>";
            // The chain ends at the directory's last child, whose link was never set and stays
            // empty.
            while (!nextSignature.IsEmpty)
            {
                ManifestIndexEntry entry;
                if (!entryIndex.TryGetValue(nextSignature, out entry))
                {
                    logger.WarnFormat("Unable to find next dir entry - dir: {0}, first: {1}, current: {2}, next: {3}", rootPath, firstChild, currName, nextSignature);
                    ThrowPathNotFound(cvd, rootPath, ServerEventMajorCode.EXPLORER_LIST_CONTENTS_FAILED);
                }

                // Each child is read from its own offset, so the nested contents of subdirectories
                // between siblings are never scanned.
                ManagementFileSystemElementInfo next = ParseNextDirEntry(cvd, rootPath, entry.OffsetInManifest);
                fileElements.Add(next);
                currName = next.Name;
                nextSignature = entry.NextEntry.ToSignature();
            }

            return new DirContentsWithArchiveInfo(archiveInfo, fileElements);
        }

        private ManagementFileSystemElementInfo ParseNextDirEntry(Pvd cvd, string rootPath, long startOffset)
        {
            Seek(startOffset);
            BinaryNodeType type = ReadNextType();
            // An EndNode at an indexed offset means the index and the stream disagree, and is
            // reported as the directory not being found.
            if (type == BinaryNodeType.EndNode)
            {
                logger.WarnFormat("Unable to parse EndNode - cvd: {0}, rootPath: {1}, offset: {2}", cvd, rootPath, startOffset);
                ThrowPathNotFound(cvd, rootPath, ServerEventMajorCode.EXPLORER_LIST_CONTENTS_FAILED);
            }

            return ParseManifestNode(type);
        }

        private ManagementFileSystemElementInfo ParseManifestNode(BinaryNodeType nodeType)
        {
            // A fresh entry is used here because its values are copied into the returned object,
            // unlike the scratch entry used only for skipping.
            FileEntry info = new FileEntry();
            string nextName = ReadNextName();
            // Only file nodes carry a data signature and size; every other type is read with the
            // common fields and returned as a directory.
            if (nodeType == BinaryNodeType.Name)
            {
                entryReader.ReadFileEntry(dataStream, info);
                return ToFileInfo(nextName, info);
            }

            entryReader.ReadCommonFields(dataStream, info);
            return ToDirInfo(nextName, info);
        }

        private static ManagementFileInfo ToFileInfo(string name, FileEntry entry)
        {
            ManagementFileInfo result = new ManagementFileInfo();
            FillManagementFileSystemElementInfo(name, entry, result);
            result.DataSignature = entry.DataSignature;
            result.Size = entry.Size;
            return result;
        }

        private static ManagementDirectoryInfo ToDirInfo(string name, FileEntry entry)
        {
            ManagementDirectoryInfo result = new ManagementDirectoryInfo();
            FillManagementFileSystemElementInfo(name, entry, result);
            return result;
        }

        private static void FillManagementFileSystemElementInfo(string name, FileEntry entry, ManagementFileSystemElementInfo result)
        {
            result.Name = name;
            result.Modified = ManifestUtils.FiletimeToDateTime(entry.ModifyTime);
            // Source is reported only for entries flagged InBi; otherwise it stays null.
            result.Source = entry.InBi ? (int?)entry.Source : null;

            if (entry.EfsInfo != null && entry.EfsInfo.Users != null)
            {
                // Users without a Sid are dropped, so the list can be shorter than the stored user
                // list.
                result.EfsUsers = entry.EfsInfo.Users.Where(u => u.Sid != null).Select(u => u.Sid.Value).ToList();
            }

            // EFS info without a user list leaves EfsUsers unset, marks that EFS info as corrupted
            // and logs a warning.
            if (entry.EfsInfo != null && entry.EfsInfo.Users == null)
            {
                entry.EfsInfo.IsCorrupted = true;
                logger.WarnFormat("Failed to retrieve efs data for file: {0}, setting EfsInfo to be corrupted", name);
            }
        }

        private Signature GetSignature(string path)
        {
            // The volume part and a trailing backslash are removed and the text is lowercased
            // before hashing, so the key depends only on the normalized path.
            string cleanPath = StringUtils.ToLower(StringUtils.TrimTrailingBackSlash(StringUtils.CleanVolumeFromPath(path)));
            return signatureCalc.CalculateSignature(cleanPath);
        }

        private static bool IsRoot(string path)
        {
            // Only the empty string counts as the root; null does not.
            return path == string.Empty;
        }

        /// <summary>
        /// Always throws, so callers never continue past it; the error code only picks the debug
        /// message and the fault's major code.
        /// </summary>
        private static void ThrowPathNotFound(Pvd cvd, string path, ServerEventMajorCode errorCode)
        {
            if (errorCode == ServerEventMajorCode.EXPLORER_LIST_CONTENTS_FAILED)
            {
                logger.DebugFormat("Unable to list dir contents for cvd {0} - path '{1}' not found", cvd.PvdId, path);
            }
            else
            {
                logger.DebugFormat("Unable to fin file '{0} for cvd {1}", path, cvd.PvdId);
            }

            throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId, errorCode,
                ServerEventMinorCode.EXPLORER_PATH_NOT_FOUND, path));
        }

        #region io helpers

        private string ReadNextName()
        {
            return AbstractBinaryManifestEntryReader.ReadName(dataStream);
        }

        private BinaryNodeType ReadNextType()
        {
            return AbstractBinaryManifestEntryReader.ReadNodeType(dataStream);
        }

        private void Seek(long offset)
        {
            dataStream.Seek(offset, SeekOrigin.Begin);
        }

        #endregion
    }

    #region Structs

    /// <summary>
    /// Pairs the archive a listing came from with the listed entries; the constructor sets both and
    /// nothing changes them afterwards.
    /// </summary>
    public class DirContentsWithArchiveInfo
    {
        #region Properties

        public ArchiveInfo ArchiveInfo { get; private set; }

        public IList<ManagementFileSystemElementInfo> Contents { get; private set; }

        #endregion

        public DirContentsWithArchiveInfo(ArchiveInfo archiveInfo, IList<ManagementFileSystemElementInfo> contents)
        {
            ArchiveInfo = archiveInfo;
            Contents = contents;
        }
    }

    #endregion
}
