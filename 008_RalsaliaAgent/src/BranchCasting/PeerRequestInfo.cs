/*
 * Base for a pending peer request: it supplies the local path for each incoming signature and
 * receives each validated file and then the final status.
 */
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent.BranchCasting
{
    abstract class PeerRequestInfo
    {
        public IFileCreator FileCreator { get; protected set; }

        protected PeerRequestInfo()
        {
        }

        public abstract string GetPath(Signature signature);

        public abstract void OnComplete(ServerError status);

        public abstract void OnFileCompleted(string path, Signature signature, long size);
    }
}
