/*
 * Base of every fault detail here: SvcErrorHandler treats a FaultException whose detail type
 * derives from it as already reported. The parameterless constructor leaves Message null.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [Fault]
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    public class MethodFault
    {
        public MethodFault()
        {
        }

        public MethodFault(string message)
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; set; }
    }
}
