/*
 * Supplies peer code with a proxy context id, connection cooldown time, thread services and
 * proximity testers.
 */
using System.Net.Sockets;
using Ralsalia.Common;
namespace Ralsalia.Agent.BranchCasting
{
    public interface IPeerEnvironment
    {
        long ProxyContextId { get; }
        long ConnectionCooldownTime { get; }
        IThreadSevices ThreadServices { get; }
        IProximityTester CreateProximityTester(IRemotePeer remotePeer);
    }
}
