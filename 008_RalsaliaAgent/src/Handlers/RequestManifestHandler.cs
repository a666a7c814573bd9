/*
 * Receives a manifest into a plain-data file and, when the transfer ends, gives the caller a
 * streaming manifest read back from that file. The constructor creates the file immediately, so
 * ManifestStream can be handed to whatever writes the incoming bytes before OnComplete runs.
 * OnComplete closes the stream, then reports either the parsed manifest or null.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Agent.Handlers
{
    public class RequestManifestHandler
    {
        protected readonly long requestId;
        private readonly IFileSystem fileSystem;
        private readonly string dedupedManifestPath;
        protected readonly Action<ServerError, IStreamingManifest> callback;
        private readonly IFileStream manifestStream;

        public RequestManifestHandler(Action<ServerError, IStreamingManifest> callback, long requestId, IFileSystem fileSystem, string dedupedManifestPath)
        {
            this.callback = callback;
            this.requestId = requestId;
            this.fileSystem = fileSystem;
            this.dedupedManifestPath = dedupedManifestPath;
            // The file is created here, so it exists before any data arrives. If this returns
            // null, OnComplete reports a null manifest.
            manifestStream = fileSystem.CreateFile(new FileProperties
            {
                path = dedupedManifestPath,
                type = FileType.PlainData
            }); 
        }

        public IFileStream ManifestStream
        {
            get { return manifestStream; }
        }

        public virtual void OnComplete(ServerError status)
        {
            if (manifestStream != null)
            {
                // The stream is closed before the same path is reopened for parsing.
                manifestStream.Close();
            }

            // If the stream is null or the status failed, the callback gets a null manifest along
            // with the server's status.
            if (manifestStream != null && status.IsSuccess)
            {
                var manifest = BinaryStreamingManifest.GetBinaryStreamingManifest(fileSystem, dedupedManifestPath);
                callback(status, manifest);
            }
            else
            {
                callback(status, null);
            }
        }
    }
}
