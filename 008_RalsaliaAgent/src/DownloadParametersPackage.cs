/*
 * Bundles what one download needs, so that a list of packages can be handed to
 * IAgentStateTarget.StateDownload in a single call. Being a struct, a package read from a list is
 * a copy, so setting its properties leaves the list's element unchanged.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Represent a download parameteres for a single I thread
    /// </summary>
    public struct DownloadParametersPackage
    {
        public IStreamingManifest Manifest { get; set; }
        public IFileCreator FileCreator { get; set; }
        public IStagingArea StagingArea { get; set; }
        public ImageInfo ImageInfo { get; set; }
        public bool Urgent { get; set; }
        public long ContextId { get; set; }
        /// <summary>
        /// Each package has its own completion and item callbacks, separate from the
        /// completionCallback that Download receives for the whole list.
        /// </summary>
        public Action<ServerError> DownloadCompletionCallback { get; set; }
        public Action<string> ItemCallback { get; set; }
    }
}
