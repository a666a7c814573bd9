using System.Net.Sockets;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Handlers get channel lifecycle events. Call the callback passed to OnDisconnect once
    /// teardown is done, otherwise closing cannot complete.
    /// </summary>
    public interface IChannelEventHandler
    {
        /// <summary>
        /// Called when creation call was called an succeeded.
        /// Use a null value or the derived protocol to support Express Channel
        /// </summary>
        /// <param name="newChannel"></param>
        void OnChannelCreated(IChannel newChannel);

        /// <summary>
        /// Called when creation call was called an failed.
        /// </summary>
        /// <param name="status"></param>
        void OnChannelCreationFailed(SocketError status);

        /// <summary>
        /// Use a null value or the derived protocol to support Express Channel
        /// Call the callback function when the channel was completely stopped.
        /// </summary>
        /// <param name="callback"></param>
        void OnDisconnect(AbortCompletedCallback callback);

        /// <summary>
        /// Use a null value or the derived protocol to support Express Channel
        /// </summary>
        void OnCloseComplete();

        /// <summary>
        /// Use a null value or the derived protocol to support Express Channel
        /// </summary>
        /// <param name="token"></param>
        /// <param name="status"></param>
        void OnSendComplete(Token token, SocketError status);

        /// <summary>
        /// Use a null value or the derived protocol to support Express Channel
        /// </summary>
        void OnReceive(IMessage message);
    }
}
