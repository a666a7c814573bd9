/*
 * Groups manifest files under their ancestor folders for a report whose first column is
 * "RootPath". Visit passes each file node on to the base visitor, then builds drive-rooted paths
 * from its parent directory's path parts. The file is added to one entry per path prefix, up to a
 * depth limit. Folder names can be swapped through Consts.NextFolderGlobalName, keyed by the path
 * built so far.
 */
using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    internal class RootPathManifestVisitor : ManifestVisitor
    {
        public RootPathManifestVisitor(MemorySis sis, int maxInstancePerExt) : base(sis, maxInstancePerExt)
        {
        }

        private class RootEntry : Entry
        {
            public RootEntry(ManifestVisitor parent, string rootPath, int maxInstances) : base(parent, maxInstances)
            {
                RootPath = rootPath;
            }

            public string RootPath { get; private set; }
        }

        /// <summary>
        /// Returns the mapped name when folderPath is a key in Consts.NextFolderGlobalName,
        /// otherwise the fallback name.
        /// </summary>
        public string GetNextFolderGlobalName(string folderPath, string nextFolderName = "")
        {
            if (Consts.NextFolderGlobalName.ContainsKey(folderPath))
            {
                return Consts.NextFolderGlobalName[folderPath];
            }
            return nextFolderName;
        }

        public string GetFolderPath(string folderPath, string[] parentPathParts, int currentFolderIndex)
        {
            // The lookup key is the accumulated path before this folder is appended, not the
            // folder's own name.
            return Path.Combine(folderPath, GetNextFolderGlobalName(folderPath, parentPathParts[currentFolderIndex]));
        }

        public int GetSubFoldersLength(string[] parentPathParts)
        {
            // Uses the second path part as the lookup key; with one part the key is "", and the
            // limit is 7 only when the lookup yields "%USER%".
            if (GetNextFolderGlobalName((parentPathParts.Length > 1 ? parentPathParts[1] : "")) == "%USER%")
                return 7;
            return 3;
        }

        public override void Visit(ManifestNode node)
        {
            base.Visit(node);
            if (node.Type != EntryType.File)
                return;
            FileEntry file = (FileEntry)node;
            var dirPathParts = node.Parent.PathParts;
            var subFoldersLengths = GetSubFoldersLength(dirPathParts);
            // For parts C, Users, bob, Docs with no mappings and limit 3, i runs 1 to 2, adding
            // the file under C:\Users and C:\Users\bob.
            var winFolderIndex = System.Math.Min(subFoldersLengths, dirPathParts.Length);
            var folderPath = dirPathParts[0] + ":\\";
            var subPath = "";
            for (int i = 1; i < winFolderIndex; i++)
            {
                subPath = GetFolderPath(subPath, dirPathParts, i);
                AddFolderToEntryList(folderPath + subPath, file);
            }
        }

        public void AddFolderToEntryList(string rootPath, FileEntry entry)
        {
            // The first file seen for a path creates its entry.
            if (!EntryList.ContainsKey(rootPath))
            {
                EntryList[rootPath] = new RootEntry(this, rootPath, MaxInstancePerEntry);

            }
            EntryList[rootPath].Add(entry);
        }

        protected override string GetFirstColumnName()
        {
            return "RootPath";
        }

        protected override string GetFirstColumnValue(Entry entry)
        {
            return ((RootEntry)entry).RootPath;
        }
    }
}
