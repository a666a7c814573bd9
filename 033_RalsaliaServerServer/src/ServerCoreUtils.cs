using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Where a device's transfers keep their temporary files on its volume, and the configuration
    /// the server hands to clients. Every path is relative to the volume's dedup file system and
    /// lies in the device's upload temp folder, so clearing that folder clears them all.
    /// </summary>
    public static class ServerCoreUtils
    {
        /// <summary>
        /// The manifest of a download being prepared: downloads and file level restores keep theirs
        /// in separate folders, so clearing one kind leaves the other.
        /// </summary>
        public static string GetDownloadTempManifestPath(IServerConnector context, Signature manifestId, bool isFileLevelRestore)
        {
            string folder = isFileLevelRestore ? "FileLevelRestore" : "Download";
            return StringUtils.ConcatPath(StaticUtils.ConstructContainerUploadTempPath(context.DeviceId), folder).ConcatPath("manifest-" + manifestId);
        }

        /// <summary>
        /// The deduped manifest the server sends back during an upload.
        /// </summary>
        public static string GetUploadTempDedupManifestPath(IServerConnector context, Signature dedupManifestId)
        {
            return StringUtils.ConcatPath(StaticUtils.ConstructContainerUploadTempPath(context.DeviceId), "dedup-manifest-" + dedupManifestId);
        }

        /// <summary>
        /// The file-parts tracer of an upload, under the name its upload gives it in the device's
        /// upload temp folder.
        /// </summary>
        public static string GetFilePartsTracerFilename(IServerConnector context, Signature manifestId)
        {
            return StringUtils.ConcatPath(StaticUtils.ConstructContainerUploadTempPath(context.DeviceId), "file-parts-tracer-" + manifestId);
        }

        /// <summary>
        /// Copies the setting into the result: from the source when it has the key, else from the
        /// configuration when that has it; a setting neither has is left out.
        /// </summary>
        public static void AddConfigEntryIfAvailable(IDictionary<string, string> source, string key, IDictionary<string, string> result)
        {
            string value;
            if (source != null && source.TryGetValue(key, out value))
            {
                result[key] = value;
            }
            else if (ConfigEnvironment.HasConfigString(key))
            {
                result[key] = ConfigEnvironment.GetConfigString(key);
            }
        }
    }
}
