/*
 * Fault detail for a refused operation. Its message always comes from Strings.AccessDenied, so
 * callers pass nothing.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    [Since("5.3.0")]
    [Fault]
    public class AccessDenied : MethodFault
    {
        public AccessDenied()
            : base(Strings.AccessDenied)
        {
        }
    }
}
