/*
 * Fault detail for a rejected argument. When parameterName is null, the message uses
 * Strings.Parameter instead, while ParameterName itself stays null on the wire.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [Fault]
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    public class InvalidArgument : MethodFault
    {
        [DataMember]
        public string ParameterName { get; set; }

        public InvalidArgument(string parameterName, string message)
            : base(string.Format(Strings.BadValue, parameterName ?? Strings.Parameter, message))
        {
            ParameterName = parameterName;
        }
    }
}
