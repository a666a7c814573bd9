/*
 * One operation's outcome: a success flag, a fault and a result; nothing here ties Fault or Result
 * to the flag's value.
 */
using System.Runtime.Serialization;
using Web.Management.MirageApi.Faults;

namespace Web.Management.MirageApi.Types
{
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class OperationResult
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public MethodFault Fault { get; set; }

        [DataMember]
        public object Result { get; set; }
    }
}
