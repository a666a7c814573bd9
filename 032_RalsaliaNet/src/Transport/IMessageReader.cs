/*
 * ReadMessage reports completion through OnMessageRead with a socket status, the message and its
 * size.
 */
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    public delegate void OnMessageRead(SocketError status, IMessage message, int size);

    public interface IMessageReader
    {
        void ReadMessage(OnMessageRead callback);
    }
}
