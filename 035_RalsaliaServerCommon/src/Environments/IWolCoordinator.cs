using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Wakes devices over the network: the server asks the branch reflectors connected to it to
    /// broadcast the wake-on-LAN packets in their subnets.
    /// </summary>
    public interface IWolCoordinator
    {
        /// <summary>
        /// The MAC addresses come as one string, as the message that asks for the wake-up carries
        /// them.
        /// </summary>
        void AskBranchReflectorsToBroadcastWakeOnLan(IConnectedClientsTracker connectedClientsTracker, string macs);
    }
}
