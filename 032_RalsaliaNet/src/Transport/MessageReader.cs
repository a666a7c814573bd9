/*
 * Reads one message at a time from an ISocket. The fixed-size header is received into a buffer
 * kept for the reader's lifetime, the codec turns the header into a body length, and a body buffer
 * of that length is allocated and filled. The codec then decodes the body, and the single stored
 * callback receives the message or an error code. HeaderComplete and DataComplete run as chained
 * socket callbacks, and inReadContext prevents a second ReadMessage while one is in flight.
 */
using System;
using System.Net.Sockets;
using System.IO;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// This class implements the receive of messages from a socket wrapper using the provided message codec.
    /// </summary>
    public class MessageReader : IMessageReader
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MessageReader));

        private readonly ISocket socket;
        private readonly IMessageCodec parser;

        /// <summary>
        /// Sized once from parser.MessageHeaderSize and reused for every message.
        /// </summary>
        private readonly byte[] headerBytes;
        /// <summary>
        /// Holds only the body of the message being read; it is cleared after decoding or on
        /// failure.
        /// </summary>
        private byte[] bodyBytes;

        private OnMessageRead callbackAction;

        /// <summary>
        /// Cleared only when a message is delivered successfully; after any error it stays set, so
        /// a later ReadMessage on this reader throws.
        /// </summary>
        private bool inReadContext;

        /// <summary>
        /// Initialize a new instance with the given socket and parser.
        /// </summary>
        /// <param name="socket"> Underlying socket wrapper object. </param>
        /// <param name="parser"> A message parser instance. </param>
        public MessageReader(ISocket socket, IMessageCodec parser)
        {
            this.socket = socket;
            this.parser = parser;
            this.headerBytes = ArrayAllocator<byte>.Allocate(parser.MessageHeaderSize);
            this.bodyBytes = null;
        }

        #region IMessageReader Members

        /// <summary>
        /// Start reading a new message from the socket, when the message is read, the provided callback is called.
        /// </summary>
        /// <param name="callback">
        /// A method with the <see cref="OnMessageRead"/> prototype that will be called when
        /// a message is received.
        /// </param>
        public void ReadMessage(OnMessageRead callback)
        {
            logger.VerboseFormat("ReadMessage, reading header");
            if (inReadContext)
            {
                throw new InvalidOperationException("called ReceiveNextMessage before the handler for the previous call was invoked");
            }
            inReadContext = true;
            callbackAction = callback;

            try
            {
                socket.ReceiveAsync(headerBytes, null, HeaderComplete);
            }
            catch (IOException e)
            {
                // When the receive cannot be started, the callback runs at once on the calling
                // thread.
                callback(e.ExtractSocketError(), null, 0);
            }
            catch (ObjectDisposedException)
            {
                // Socket is already closed.
                callback(SocketError.Disconnecting, null, 0);
            }
        }

        #endregion

        private void HeaderComplete(ISocket sock, SocketError status, object cookie, int size)
        {
            logger.VerboseFormat("Read header complete (status={0})", status);
            if (status.Equals(SocketError.Success))
            {
                // The header is assumed complete here, because the socket reports success only
                // after the whole buffer is filled; the size argument is not checked.
                int bodyBytesLength = parser.ReadMessageSize(headerBytes, 0, headerBytes.Length);
                logger.VerboseFormat("Message size is {0}, reading data...", bodyBytesLength);

                try
                {
                    // Example: if the codec reads a body length of 512 from the header, a 512-byte
                    // buffer is allocated; if allocation fails, the caller gets Fault and no body
                    // read starts.
                    bodyBytes = ArrayAllocator<byte>.Allocate(bodyBytesLength);
                }
                catch (ArrayAllocatorException ex)
                {
                    ex.Data["socket"] = sock.ToString();
                    logger.Error("encountered exception when trying to allocate buffer for message body:", ex);
                    callbackAction(SocketError.Fault, null, 0);
                    return;
                }

                try
                {
                    // The cookie (null when ReadMessage started the chain) is passed through
                    // unchanged.
                    sock.ReceiveAsync(bodyBytes, cookie, DataComplete);
                }
                catch(IOException ioe)
                {
                    callbackAction(ioe.ExtractSocketError(), null, 0);
                }
            }
            else
            {
                callbackAction(status, null, 0);
            }
        }

        private void DataComplete(ISocket sock, SocketError status, object cookie, int size)
        {
            logger.VerboseFormat("Read data complete (status={0}, size={1})", status, size);
            if (status.Equals(SocketError.Success))
            {
                // A short body is reported as NoData instead of being decoded.
                if (size < bodyBytes.Length)
                {
                    logger.ErrorFormat("Socket returned less bytes than requested, requested={0}, received={1}", bodyBytes.Length, size);
                    bodyBytes = null;
                    callbackAction(SocketError.NoData, null, 0);
                    return;
                }

                IMessage message;
                try
                {
                    message = this.parser.DecodeMessage(bodyBytes, 0, bodyBytes.Length);
                    bodyBytes = null;
                }
                catch (Exception e)
                {
                    if (e.IsExceptionFatal())
                    {
                        throw;
                    }
                    e.Data["socket"] = sock.ToString();
                    bodyBytes = null;
                    logger.Error("encountered exception when trying to decode message.", e);
                    // Any decoding failure that IsExceptionFatal does not flag is reported as
                    // InvalidArgument with no message.
                    callbackAction(SocketError.InvalidArgument, null, 0);
                    return;
                }

                this.inReadContext = false;
                // The size reported counts header and body, for example 8 + 512 = 520 bytes.
                callbackAction(SocketError.Success, message, this.headerBytes.Length + size);
            }
            else
            {
                callbackAction(status, null, 0);
            }
        }
    }
}
