using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// A pending base-image request: each arriving file is written through the file creator at the
    /// path its signature maps to, and reported once complete.
    /// </summary>
    class PeerRequestBaseImageInfo : PeerRequestInfo
    {
        private readonly IDictionary<Signature, string> requestedFiles;
        private readonly OnBaseImageAvailable callback;
        private readonly OnBaseImageEntryAvailable itemCallback;

        public PeerRequestBaseImageInfo(IDictionary<Signature, string> requestedFiles, IFileCreator fileCreator,
            OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback)
        {
            this.requestedFiles = requestedFiles;
            FileCreator = fileCreator;
            this.callback = callback;
            this.itemCallback = itemCallback;
        }

        public override string GetPath(Signature signature)
        {
            return requestedFiles[signature];
        }

        public override void OnComplete(ServerError status)
        {
            callback(status);
        }

        public override void OnFileCompleted(string path, Signature signature, long size)
        {
            itemCallback(path, signature, size);
        }
    }
}
