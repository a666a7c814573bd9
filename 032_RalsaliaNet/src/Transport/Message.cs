using System.Collections.Generic;
using System.Text;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Represents a message, a logical unit of communication between two peers, points on a channel.
    /// See Channel class.
    /// </summary>
    public class Message : IMessage
    {
        private readonly IDictionary<string, object> parameters;
        private readonly MessageOpcode command;
        private readonly long messageId;

        /// <summary>
        /// Create a new message with the given command identifier and no parameters.
        /// </summary>
        /// <param name="messageId">Unique 64 bit id for this message. Used in conjunction with async callbacks.</param>
        /// <param name="command">Message command. For standard communication use the MessageOpcode enum.</param>
        public Message(long messageId, MessageOpcode command, MessageFlags messageFlags)
            : this(messageId, command, messageFlags, new Dictionary<string, object>())
        {
        }

        /// <summary>
        /// Create a new message with the given parameter dictionary and command identifier.
        /// </summary>
        /// <param name="messageId">Unique 64 bit id for this message. Used in conjunction with async callbacks.</param>
        /// <param name="command">Message command. For standard communication use the MessageOpcode enum.</param>
        /// <param name="parameters">Named parameter dictionary as a System.Collections.IDictionary. See Parameters property.</param>
        public Message(long messageId, MessageOpcode command, IDictionary<string, object> parameters)
            : this(messageId, command, MessageFlags.Compressed, parameters)
        {
        }
        
        /// <summary>
        /// Flags stays settable after construction, while command, id and the parameter dictionary
        /// are fixed.
        /// </summary>
        public Message(long messageId, MessageOpcode command, MessageFlags messageFlags, IDictionary<string, object> parameters)
        {
            this.command = command;
            this.messageId = messageId;
            // The caller's dictionary is kept by reference, so later changes to it show through
            // Parameters.
            this.parameters = parameters;
            Flags = messageFlags;
        }

        /// <see cref="IMessage.Command"/>
        public MessageOpcode Command
        {
            get { return command; }
        }

        /// <see cref="IMessage.Id"/>
        public long Id
        {
            get { return messageId; }
        }

        /// <see cref="IMessage.Parameters"/>
        public IDictionary<string, object> Parameters
        {
            get { return parameters; }
        }

        public MessageFlags Flags { get; set; }

        /// <summary>
        /// Convert this message to a human readable string.
        /// </summary>
        /// <returns>A string describing this message.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[cmd=").Append(command);
            builder.Append(",id=").Append(messageId);
            builder.Append(",flags=").Append(Flags);
            builder.Append(']');
            return builder.ToString();
        }
    }
}
