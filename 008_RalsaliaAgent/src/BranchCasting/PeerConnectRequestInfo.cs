using System;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// A pending connect to a reflector: it carries no files, and completing it reports the
    /// connect status to the waiting caller.
    /// </summary>
    class PeerConnectRequestInfo : PeerRequestInfo
    {
        private readonly Action<ServerError> callback;

        public PeerConnectRequestInfo(Action<ServerError> callback)
        {
            this.callback = callback;
        }

        public override string GetPath(Signature signature)
        {
            throw new InvalidOperationException("A connect request receives no files");
        }

        public override void OnComplete(ServerError status)
        {
            callback(status);
        }

        public override void OnFileCompleted(string path, Signature signature, long size)
        {
            throw new InvalidOperationException("A connect request receives no files");
        }
    }
}
