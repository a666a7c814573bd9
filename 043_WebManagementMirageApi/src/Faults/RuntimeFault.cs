/*
 * Fault detail for a general runtime error, with the fixed text Strings.RunTimeError and no extra
 * fields.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [Fault]
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    public class RuntimeFault : MethodFault
    {
        public RuntimeFault()
            : base(Strings.RunTimeError)
        {
        }
    }
}
