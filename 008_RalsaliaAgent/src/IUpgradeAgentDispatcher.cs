using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The agent's side of an upgrade channel, used when the server wants another agent version.
    /// </summary>
    public interface IUpgradeAgentDispatcher : IUpgradeAgent, IRpcDispatchable
    {
    }
}
