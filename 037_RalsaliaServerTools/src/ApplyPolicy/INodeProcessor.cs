using System.Text.RegularExpressions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.ApplyPolicy
{
    /// <summary>
    /// Interface of a class that processes a manifest node - file or directory
    /// </summary>
    public interface INodeProcessor
    {
        /// <summary>
        /// Returns a bool per directory node; what it means is up to the implementation.
        /// </summary>
        bool ProcessDirectory (ManifestNode node, MountedFileSystem mountedDedupFileSystem);

        /// <summary>
        /// includeFilter is passed per call so one processor can apply different filters.
        /// </summary>
        bool ProcessFile (FileEntry node, MountedFileSystem mountedDedupFileSystem, Regex includeFilter);

        /// <summary>
        /// Either ApplyManifestFixes or NoManifestFixes follows processing to settle manifest
        /// changes.
        /// </summary>
        void ApplyManifestFixes();

        void NoManifestFixes();

        void DeleteFile(string path, IFileSystem mountedDedupFileSystem);

        void DeleteDir(string path, IFileSystem mountedDedupFileSystem);

        void CalculateAssuredSize();
    }
}
