namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Interface encapsulating logic to encode and decode messages.
    /// </summary>
    /// <remarks>
    /// In order to stay backward compatible with the previous implementation, decode and encode are separated
    /// and each one assumes the message is already in its correct format (decrypted, decompressed, or encrypted, compressed,
    /// respectively).
    /// </remarks>
    public interface IMessageCodec
    {
        /// <summary>
        /// Gets the minimal size of a message. If the encoded message is smaller than this number,
        /// we should not try to decode the message since it will fail.
        /// </summary>
        int MessageHeaderSize { get; }

        /// <summary>
        /// Reads the size of the message from the receive buffer. The buffer is supplied because we need to decompress
        /// messages at some encodings.
        /// If the return value is 0, the buffer does not contain enough information to know the size of the message.
        /// </summary>
        /// <param name="encodedMessage">The buffer containing the encoded message that was read from the channel</param>
        /// <param name="offset">Starting offset of the message in the buffer</param>
        /// <param name="len">The completed length of the message in bytes</param>
        /// <returns>The length of the message, as indicated by the given message header.</returns>
        int ReadMessageSize(byte[] encodedMessage, int offset, int len);

        /// <summary>
        /// Decodes the given message.
        /// </summary>
        /// <param name="encodedMessage">The encoded message that is read from the channel</param>
        /// <param name="offset">Starting offset of the message in the buffer</param>
        /// <param name="len">The message length without the header</param>
        /// <returns>The decoded message</returns>
        IMessage DecodeMessage(byte[] encodedMessage, int offset, int len);

        /// <summary>
        /// Encodes the given message.
        /// </summary>
        /// <param name="message">The message to encode</param>
        /// <returns>An encoded version of the given message</returns>
        byte[] EncodeMessage(IMessage message);

        /// <summary>
        /// Tags statistics with a caller-chosen context value.
        /// </summary>
        void SetStatContext(long context);
    }
}
