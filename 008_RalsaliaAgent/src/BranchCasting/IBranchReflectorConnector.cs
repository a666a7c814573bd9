/*
 * Declares a remote peer connector that exposes its channel and device id, and sets or clears one
 * active stream supplier.
 */
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IBranchReflectorConnector : IRemotePeer
    {
        IRemotePeerChannel RemotePeer { get; }
        long DeviceId { get; }

        void SetActiveRequest(IStreamSupplier activeSupplier);
        void CleanActiveRequest();
    }
}
