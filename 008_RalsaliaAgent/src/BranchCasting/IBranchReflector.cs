/*
 * Declares the contract for a branch reflector: it exposes a cache, an agent and an active flag,
 * starts and shuts down, and answers image requests that arrive through a connector.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IBranchReflector
    {
        IBranchReflectorCache Cache { get; }
        IAgent Agent { get; set; }
        bool Active { get; }

        void Startup();
        void Shutdown();
        void RequestImage(IBranchReflectorConnector context, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries);
        void UpdateActiveConnections();
    }
}
