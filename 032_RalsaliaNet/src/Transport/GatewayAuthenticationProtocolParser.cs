/*
 * Builds and reads the framed messages exchanged with an authentication gateway. An outgoing frame
 * is a 'G' marker byte, a 0x01 byte, a big-endian 16-bit length, a big-endian 16-bit message type
 * and an optional payload. ParserMessageLength reads the length field back from such a header.
 * ParseGatewayAuthenticationResult decodes a reply body that starts with a big-endian 16-bit
 * status code, followed by raw data or a length-prefixed UTF-8 message. The only shared state is
 * the static logger, so calls need no particular order.
 */
namespace Ralsalia.Net.Transport
{
    #region using

    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.Logger;

    #endregion

    /// <summary>
    /// The gateway authentication protocol parser.
    /// </summary>
    public class GatewayAuthenticationProtocolParser : IGatewayAuthenticationProtocolParser
    {
        #region Static Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GatewayAuthenticationProtocolParser));

        #endregion

        #region Public Methods

        /// <summary>
        /// The encode authenticate message.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <returns>
        /// The <see cref="byte"/>[].
        /// </returns>
        public byte[] EncodeAuthenticateMessage(ClientStartMessageType type, byte[] data)
        {
            byte[] array;
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    // BinaryWriter encodes a char with UTF-8 by default, so 'G' takes one byte and
                    // the header before the length field is two bytes.
                    writer.Write('G');
                    writer.Write((byte)0x01);

                    // The length counts the 2-byte type plus the payload but not the 4-byte
                    // header, so a 10-byte payload gives 12 and a null payload gives 2.
                    var length = (short)((data == null ? 0 : data.Length) + 2);
                    // HostToNetworkOrder turns the 16-bit values into big-endian byte order.
                    writer.Write(IPAddress.HostToNetworkOrder(length));
                    writer.Write(IPAddress.HostToNetworkOrder((short)type));

                    if (data != null)
                    {
                        writer.Write(data);
                    }
                }

                // The writer is disposed first so its buffered bytes reach the stream, and
                // MemoryStream.ToArray still works after the stream is closed.
                array = stream.ToArray();
            }

            return array;
        }

        /// <summary>
        /// The parse gateway authentication result.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <param name="length">
        /// The length.
        /// </param>
        /// <param name="start">
        /// The start.
        /// </param>
        /// <returns>
        /// The <see cref="GatewayAuthenticationResult"/>.
        /// </returns>
        /// <exception cref="GatewayAuthenticationRequiredException">
        /// Thrown when the buffer is too small to hold a result.
        /// </exception>
        public GatewayAuthenticationResult ParseGatewayAuthenticationResult(byte[] buffer, int length, int start)
        {
            // At least two bytes must remain after start to hold the status code, or the reply is
            // rejected with GatewayAuthenticationRequiredException.
            if ((buffer.Length - start) < 2)
            {
                throw new GatewayAuthenticationRequiredException(
                    new Exception("The response buffer size is not enough for decode gateway authentication result"));
            }

            // The stream is a view of exactly length bytes from start, so later reads cannot run
            // past that slice.
            using (var reader = new BinaryReader(new MemoryStream(buffer, start, length)))
            {
                // The status code is read as a big-endian 16-bit value.
                var responseValue = IPAddress.NetworkToHostOrder(reader.ReadInt16());
                GatewayAuthenticationResult gatewayAuthenticationResult;

                // This is the number of bytes after the status code; the failure branches pass it
                // to TryReadMessage as the space left for a message.
                var additionalInfoLength = length - 2;

                switch (responseValue)
                {
                    // Codes 0 and 50 both mean success, and any remaining bytes are returned raw;
                    // for example, length 6 yields 4 bytes of additional data, and length 2 yields
                    // null.
                    case 0:
                    case 50:
                        byte[] additionalData = null;
                        if (additionalInfoLength != 0)
                        {
                            additionalData = reader.ReadBytes(additionalInfoLength);
                        }

                        gatewayAuthenticationResult = GatewayAuthenticationResult.AuthenticationOK(additionalData);
                        break;
                    // Each known failure code may carry an optional message; TryReadMessage
                    // returns null when the message is absent or cannot be read.
                    case 51:
                        // Token expired
                        gatewayAuthenticationResult = GatewayAuthenticationResult.AuthenticationFailedTokenExpired(
                            TryReadMessage(reader, length - 2));
                        break;
                    case 52:
                        // Wrong token
                        gatewayAuthenticationResult = GatewayAuthenticationResult.AuthenticationFailedWrongToken(
                            TryReadMessage(reader, length - 2));
                        break;
                    case 1:
                    case 4:
                        gatewayAuthenticationResult = GatewayAuthenticationResult.AuthenticationFailedWrongAccount(
                            TryReadMessage(reader, length - 2));
                        break;
                    case 2:
                    case 3:
                    case 5:
                        gatewayAuthenticationResult = GatewayAuthenticationResult.AuthenticationFailedLDAPErr(
                            TryReadMessage(reader, length - 2));
                        break;
                    // An unrecognised status code yields a generic failure and leaves the
                    // remaining bytes unread.
                    default:
                        gatewayAuthenticationResult = GatewayAuthenticationResult.AuthenticationFailedUnknownError();
                        break;
                }

                reader.Close();

                return gatewayAuthenticationResult;
            }
        }

        private string TryReadMessage(BinaryReader reader, int length)
        {
            try
            {
                // Fewer than two remaining bytes cannot hold the message length prefix.
                if (length < 2)
                {
                    return null;
                }

                // The message has a big-endian 16-bit length prefix; for example, bytes 00 05 are
                // followed by five UTF-8 bytes.
                var logonMessageLen = IPAddress.NetworkToHostOrder(reader.ReadInt16());
                if (logonMessageLen == 0)
                {
                    return null;
                }

                // ReadBytes returns fewer bytes than requested when the stream ends early, and the
                // shorter array is decoded as it is.
                var bytes = reader.ReadBytes(logonMessageLen);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e)
            {
                // Any read error, such as a stream that ends before the prefix or a negative
                // length, is logged at debug level and treated as no message.
                logger.DebugFormat("can't find log on message: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The parser message length.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <param name="length">
        /// The length.
        /// </param>
        /// <param name="start">
        /// The start.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int ParserMessageLength(byte[] buffer, int length, int start)
        {
            int messageLength;

            using (var reader = new BinaryReader(new MemoryStream(buffer, start, length)))
            {
                // This skips the 'G' marker and the 0x01 byte written by
                // EncodeAuthenticateMessage.
                reader.ReadByte();
                reader.ReadByte();

                // This returns the length field, so header bytes 47 01 00 0C give 12; a slice
                // shorter than four bytes throws EndOfStreamException, which this method does not
                // catch.
                messageLength = IPAddress.NetworkToHostOrder(reader.ReadInt16());
            }

            return messageLength;
        }

        #endregion
    }
}
