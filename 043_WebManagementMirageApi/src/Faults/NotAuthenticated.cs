/*
 * Fault detail for an unauthenticated call, with its message fixed to Strings.NotAuthenticated and
 * no constructor arguments.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [Fault]
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    public class NotAuthenticated : MethodFault
    {
        public NotAuthenticated()
            : base(Strings.NotAuthenticated)
        {
        }
    }
}
