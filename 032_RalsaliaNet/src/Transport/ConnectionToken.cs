using System;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Sent by a client after its protocol version, so the server can pair the control and data
    /// sockets of one connection: both carry the same token value and tell which side they are.
    /// Wire form: the token (8 bytes) then the socket type (4 bytes), little-endian.
    /// </summary>
    public sealed class ConnectionToken
    {
        /// <summary>
        /// The side of the connection the socket carrying the token is.
        /// </summary>
        public enum SocketType
        {
            ObsoleteWithNoSecurity = 0,
            Control = 1,
            Data = 2,
        }

        public const int Size = 12;

        /// <summary>
        /// Stands for "no token": negotiations that end without reading one hand it on.
        /// </summary>
        public static readonly ConnectionToken BadVersionToken = new ConnectionToken(0, SocketType.ObsoleteWithNoSecurity);

        public ConnectionToken(long token, SocketType connectionType)
        {
            Token = token;
            ConnectionType = connectionType;
        }

        public long Token { get; private set; }

        public SocketType ConnectionType { get; private set; }

        public byte[] ToBuffer()
        {
            var buffer = new byte[Size];
            Array.Copy(BitConverter.GetBytes(Token), 0, buffer, 0, 8);
            Array.Copy(BitConverter.GetBytes((int)ConnectionType), 0, buffer, 8, 4);
            return buffer;
        }

        public static ConnectionToken FromBuffer(byte[] buffer)
        {
            return new ConnectionToken(BitConverter.ToInt64(buffer, 0), (SocketType)BitConverter.ToInt32(buffer, 8));
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", ConnectionType, Token);
        }
    }
}
