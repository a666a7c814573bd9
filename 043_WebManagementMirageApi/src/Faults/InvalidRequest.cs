/*
 * Fault detail for a malformed request; the creator supplies the whole message, and there are no
 * extra fields.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [Fault]
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    public class InvalidRequest : MethodFault
    {
        public InvalidRequest(string message)
            : base(message)
        {
        }
    }
}
