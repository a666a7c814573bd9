/*
 * Receives connect, connect-failure and disconnect events, and answers per opcode through
 * MethodPerformsReceiveNextManually.
 */
using System.Net.Sockets;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Net.Transport
{
    public interface IRpcDispatchable
    {
        void OnConnect();
        void OnConnectFailure(SocketError status);
        void OnDisconnect(AbortCompletedCallback abortCallback);

        bool MethodPerformsReceiveNextManually(MessageOpcode opcode);
    }
}
