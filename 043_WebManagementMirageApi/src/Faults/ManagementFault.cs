/*
 * Fault detail carrying a message plus two numeric codes, MajorCode and MinorCode, both serialized
 * as data members beside the inherited Message.
 */
using DocAttributes;

using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [Fault]
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    public class ManagementFault : MethodFault
    {
        public ManagementFault(string message, long majorCode, long minorCode) : base(message)
        {
            MajorCode = majorCode;
            MinorCode = minorCode;
        }

        [DataMember]
        public long MajorCode { get; set; }

        [DataMember]
        public long MinorCode { get; set; }
    }
}
