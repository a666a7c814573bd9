/*
 * A message carries an opcode, a numeric id, settable flags and a dictionary of named parameters.
 */
using System.Collections.Generic;

namespace Ralsalia.Net.Transport
{
    public interface IMessage
    {
        MessageOpcode Command { get; }
        long Id { get; }
        MessageFlags Flags { get; set; }

        IDictionary<string, object> Parameters { get; }
    }
}
