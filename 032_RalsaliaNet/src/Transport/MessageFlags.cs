using System;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Message flags are a bitmap, where each bit represents a certain message property.
    /// A message crossing a peer boundary should contain the necessary flags so that the message
    /// can be recognized and processed by the peer.
    /// </summary>
    /// <remarks>
    /// NOTE: Do not change the numerical values for the flags below, this enumeration is used in 
    /// MessageCodec to serialize & deserialize the peer data. Changing values or adding 
    /// new message flags requires to increment the ProtocolVersionConsts.BuildProtocolVersion value by one.
    /// </remarks>
    [Flags]
    public enum MessageFlags
    {
        /// <summary>
        /// Flag values go over the wire. Changing or adding one requires bumping
        /// BuildProtocolVersion.
        /// </summary>
        None = 0,

        // The default compression scheme is ZIP. If the message is compressed, the message payload
        // will be compressed with ZIP.
        Compressed = 1,

        // Set this flag to indicate that a message contains urgent information. 
        // DEPRECATED! This flag is no longer in use.
        Urgent = 2,

        // Set this flag to bypass the pruning process. Used only when the sender sets the agent'
        // wakeup state to OutOfOrder.
        // DEPRECATED! This flag is no longer in use.
        OutOfOrder = 4
    };
}
