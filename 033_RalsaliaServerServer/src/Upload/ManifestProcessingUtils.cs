using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Server.Upload
{
    /// <summary>
    /// Helpers of the upload's manifest processing.
    /// </summary>
    public static class ManifestProcessingUtils
    {
        /// <summary>
        /// When a client resends a changed manifest, removes from the upload area the files that
        /// the old manifest brought and the new one no longer lists with the same data. Files that
        /// were never uploaded are skipped.
        /// </summary>
        public static void DeleteOldFiles(IStreamingManifest newManifest, IStreamingManifest oldManifest, IFileSystem uploadArea)
        {
            var newFiles = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in newManifest)
            {
                if (node.Type == EntryType.File)
                {
                    newFiles[node.Path] = ((FileEntry)node).DataSignature;
                }
            }

            foreach (ManifestNode node in oldManifest)
            {
                if (node.Type != EntryType.File)
                {
                    continue;
                }

                Signature newData;
                if (newFiles.TryGetValue(node.Path, out newData) && newData == ((FileEntry)node).DataSignature)
                {
                    continue;
                }

                FileProperties properties = node.ToFileProperties();
                if (uploadArea.Exists(properties))
                {
                    uploadArea.DeleteFile(properties);
                }
            }
        }
    }
}
