/*
 * Extends the peer cache agent by tracking active reflectors, listing the current and potential
 * branch reflectors, and flagging whether to proceed to the server.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IPeerCacheAgentManager: IPeerCacheAgent
    {
        bool Active { get; }
        void UpdateActiveReflectors(IList<ReflectorInfo> reflectors);
        bool ProceedToServer { get; }
        List<ReflectorInfo> GetPotentialBranchReflectorList();
        ReflectorInfo GetCurrentBranchReflector();
    }
}
