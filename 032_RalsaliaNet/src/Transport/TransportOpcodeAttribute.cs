using System;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Binds a remote interface method to the opcode of the message that carries the call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class TransportOpcodeAttribute : Attribute
    {
        public TransportOpcodeAttribute(MessageOpcode opcode)
        {
            Opcode = opcode;
        }

        public MessageOpcode Opcode { get; private set; }
    }
}
