using Ralsalia.Net.Client;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The agent's side of a server channel: server messages are dispatched to it as IRemoteAgent
    /// calls, and it hears of the channel's connect and disconnect.
    /// </summary>
    public interface IAgentDispatcher : IRemoteAgent, IRpcDispatchable
    {
    }
}
