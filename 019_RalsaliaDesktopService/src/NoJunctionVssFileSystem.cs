/*
 * Wraps the VSS file system so that any path at or below a directory the local manifest marks as a
 * reparse point looks absent. Read and metadata requests for such paths return null, while Id and
 * path translation pass straight through to the wrapped instance. The junction list is built once
 * from the manifest in the constructor, so later manifest changes are not seen. Each lookup scans
 * that list linearly with a case-insensitive ordinal comparison.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralsalia.Desktop.Service
{
    public class NoJunctionVssFileSystem : IVssFileSystem
    {
        private readonly IVssFileSystem vssFileSystem;
        /// <summary>
        /// Each entry is a junction path with a trailing backslash, so a prefix match only hits
        /// real children. Junction C:\A is stored as C:\A\ and matches C:\A\b but not C:\AB.
        /// </summary>
        private List<string> junctionsWithSlash;

        public NoJunctionVssFileSystem(IStreamingManifest localManifest)
        {
            this.vssFileSystem = T.Self.CreateVssFileSystem();
            this.BuildJunctionList(localManifest);
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            if (this.ContainsJunction(properties.path))
            {
                // Null stands for no readable file, in line with the negative result GetMetadata
                // gives for the same paths.
                return null;
            }
            else
            {
                return this.vssFileSystem.OpenFileRead(properties);
            }
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            if (this.ContainsJunction(properties.path))
            {
                // Path may be in streaming manifest, and we may have nothing to
                // return but leaf info (since our FS API doesn't keep the parent's
                // type) - so - to be consistent, return a negative result for
                // the metadata.
                return null;
            }
            else
            {
                return this.vssFileSystem.GetMetadata(properties);
            }
        }

        public FileSystemId Id
        {
            get
            {
                return this.vssFileSystem.Id;
            }
        }

        public string TranslatePath(string path)
        {
            return this.vssFileSystem.TranslatePath(path);
        }

        public string ReverseTranslatePath(string path)
        {
            return this.vssFileSystem.ReverseTranslatePath(path);
        }

        private void BuildJunctionList(IStreamingManifest manifest)
        {
            this.junctionsWithSlash = new List<string>();
            foreach (ManifestNode node in manifest)
            {
                // Only directory entries carrying the ReparsePoint attribute count; reparse-point
                // files are left visible.
                if (node.Type == EntryType.Directory && (node.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    this.junctionsWithSlash.Add(node.Path + '\\');
                }
            }
        }

        private bool ContainsJunction(string path)
        {
            // Only the incoming path is normalized; the stored junction paths are used exactly as
            // the manifest gives them.
            string normalized = Ralsalia.Common.PathUtils.Normalize(path);
            foreach (string junction in this.junctionsWithSlash)
            {
                if (normalized.StartsWith(junction, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Also match the junction folder itself (the path without the trailing slash).
                if (normalized.Length + 1 == junction.Length && junction.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
