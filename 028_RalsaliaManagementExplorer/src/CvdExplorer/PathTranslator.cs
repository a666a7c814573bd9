/*
 * Builds a virtual top level from a user profile's libraries and shell folders and maps paths in
 * that view to real paths. The constructor puts display names for the Documents, Videos, Pictures
 * and Music libraries and the Favorites and Desktop folders into rootDirs. For each library with
 * more than one folder, it also builds a name-to-path map in libraries. TranslatePath splits off
 * the first one or two path components. It returns a VirtualDirAccessor for the view's root or a
 * library's root. Otherwise it returns the real path with the real accessor, or an empty path with
 * a null accessor when a name is unknown.
 */
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.UserProfiles;
using System.Collections.Generic;
using System.IO;
using KeyValuePair = System.Collections.Generic.KeyValuePair<string, Ralsalia.Management.Explorer.CvdExplorer.IExplorerFileAccessor>;
using System;
using System.Runtime.CompilerServices;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
    public class PathTranslator : IPathTranslator
    {
        private readonly IExplorerFileAccessor realAccessor;
        /// <summary>
        /// Names at the top of the view, compared without regard to case; a multi-folder library
        /// maps to an empty path because its children are resolved through libraries.
        /// </summary>
        private readonly Dictionary<string, string> rootDirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each multi-folder library name, a map from unique folder display name to real path.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> libraries = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        #region ctor

        public PathTranslator(CvdAccessInfo cvdAccessInfo, IExplorerFileAccessor realAccessor)
        {
            this.realAccessor = realAccessor;
            // The order of these calls decides which entry keeps its plain name when two share a
            // display name, since only later ones get a type suffix.
            AddLibrary(cvdAccessInfo.ProfileInfo.Documents, "Documents");
            AddLibrary(cvdAccessInfo.ProfileInfo.Videos, "Videos");
            AddLibrary(cvdAccessInfo.ProfileInfo.Pictures, "Pictures");
            AddLibrary(cvdAccessInfo.ProfileInfo.Music, "Music");
            AddFolder(cvdAccessInfo.ProfileInfo.Favorites, "Favorites");
            AddFolder(cvdAccessInfo.ProfileInfo.Desktop, "Desktop");
        }

        private void AddFolder(UserProfileInfo.ShellFolder folder, string type)
        {
            string folderName = GetTypedDisplayName(folder.DisplayName, type, rootDirs);
            rootDirs.Add(folderName, folder.Path);
        }

        private void AddLibrary(UserProfileInfo.ShellLibrary library, string type)
        {
            // A library without a display name is left out of the view.
            if (string.IsNullOrEmpty(library.DisplayName))
            {
                return;
            }
            
            if (library.Folders.Count == 1)
            {
                // In case we have only one entry in library no need to create dir for library
                string libraryName = GetTypedDisplayName(library.Folders[0].DisplayName, type, rootDirs);
                rootDirs.Add(libraryName, library.Folders[0].Path);
                return;
            }

            string libraryEntryName = GetTypedDisplayName(library.DisplayName, type, rootDirs);
            rootDirs.Add(libraryEntryName, string.Empty);
            // This map uses the default case-sensitive comparer, unlike rootDirs, so folder names
            // below a library must match in case.
            Dictionary<string, string> folderMap = new Dictionary<string, string>();
            foreach (var folder in library.Folders)
            {
                string folderName = CreateUniqueDisplayName(folder.DisplayName, folderMap);
                folderMap.Add(folderName, folder.Path);
            }

            libraries[libraryEntryName] = folderMap;
        }

        private static string GetTypedDisplayName(string displayName, string type, IDictionary<string, string> map)
        {
            // Only one suffix is tried: a Desktop folder named like an existing entry becomes
            // 'Desktop (Desktop)', and if that name is also taken the following Add throws
            // ArgumentException.
            if (map.ContainsKey(displayName))
            {
                displayName = string.Format("{0} ({1})", displayName, type);
            }

            return displayName;
        }

        private static string CreateUniqueDisplayName(string displayName, IDictionary<string, string> folderMap)
        {
            if (folderMap.ContainsKey(displayName))
            {
                // Numbering starts at 2 and counts up to the first free suffix, so three folders
                // named 'Docs' become 'Docs', 'Docs (2)' and 'Docs (3)'.
                int i = 2;
                for (; folderMap.ContainsKey(string.Format("{0} ({1})", displayName, i)); i++) {}

                displayName = string.Format("{0} ({1})", displayName, i);
            }

            return displayName;
        }

        #endregion

        #region IPathTranslator

        public KeyValuePair TranslatePath(string path)
        {
            // An empty path is the view's root, listed as the sorted top-level names.
            if (string.IsNullOrEmpty(path))
            {
                var root = new VirtualDirAccessor(realAccessor, ToSortedList(rootDirs.Keys));
                return new KeyValuePair(string.Empty, root);
            }

            string sublevel;
            // Example: 'Documents\Work\a.txt' gives sublevel 'Documents' and path 'Work\a.txt'.
            SplitBaseFromPath(path, out sublevel, out path);

            Dictionary<string, string> folderMap;
            string realPath;
            // Libraries are checked before rootDirs, so the empty path stored for a library in
            // rootDirs is never returned as a real path.
            if (libraries.TryGetValue(sublevel, out folderMap))
            {
                // Check if we are in the libraries root path
                if (string.IsNullOrEmpty(path))
                {
                    var libRoot = new VirtualDirAccessor(realAccessor, ToSortedList(folderMap.Keys));
                    return new KeyValuePair(string.Empty, libRoot);
                }

                // We are dealing with one of the libraries folders
                SplitBaseFromPath(path, out sublevel, out path);
                if (!folderMap.TryGetValue(sublevel, out realPath))
                {
                    // A null accessor tells the caller that the name does not exist in the view.
                    return new KeyValuePair(string.Empty, null);
                }

                // The rest of the path is appended to the folder's real path, so 'Docs\a.txt'
                // under a library maps to that folder's path joined with 'a.txt'.
                return new KeyValuePair(StringUtils.ConcatPath(realPath, path), realAccessor);
            }
            
            // Not a library, try finding real sub path
            if (!rootDirs.TryGetValue(sublevel, out realPath))
            {
                return new KeyValuePair(string.Empty, null);
            }

            return new KeyValuePair(StringUtils.ConcatPath(realPath, path), realAccessor);
        }

        #endregion

        private static List<string> ToSortedList(IEnumerable<string> source)
        {
            List<string> result = new List<string>(source);
            // The case-insensitive sort makes listing order independent of the order names were
            // added.
            result.Sort(BasicStringUtils.IgnoreCaseComparer);
            return result;
        }

        private static void SplitBaseFromPath(string path, out string basePath, out string remainingPath)
        {
            // Only the first backslash splits, so everything after it stays in the remaining path
            // for a later split or for joining to the real path.
            int slashIndex = path.IndexOf('\\');

            if (slashIndex == -1)
            {
                basePath = path;
                remainingPath = string.Empty;
            }
            else
            {
                basePath = path.Substring(0, slashIndex);
                remainingPath = path.Substring(slashIndex + 1);
            }
        }
    }
}
