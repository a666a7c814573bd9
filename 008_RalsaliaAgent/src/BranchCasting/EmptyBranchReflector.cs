/*
 * Inert IBranchReflector: it is never active and has no agent. It returns a new
 * EmptyBranchReflectorCache on every read of Cache and ignores startup, shutdown and connection
 * updates. Any file or image request throws InvalidOperationException, so a request reaching it is
 * an error.
 */
using System;

using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent.BranchCasting
{
    public class EmptyBranchReflector : IBranchReflector
    {
        public IBranchReflectorCache Cache
        {
            get { return new EmptyBranchReflectorCache(); }
        }

        public IAgent Agent 
        { 
            get { return null; } 
            set {} 
        }

        public bool Active
        {
	        get { return false; }
        }

        public void Startup()
        {
        }

        public void Shutdown()
        {
        }

        public void RequestFile(IBranchReflectorConnector context, Signature signature)
        {
            throw new InvalidOperationException();
        }

        public void RequestImage(IBranchReflectorConnector context, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries)
        {
            throw new InvalidOperationException();
        }

        public void UpdateActiveConnections()
        {
        }
    }
}
