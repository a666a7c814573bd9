/*
 * Wraps a batch's per-operation results; XmlElement makes XmlSerializer write each item directly,
 * without an enclosing array element.
 */
using System.Runtime.Serialization;
using Web.Management.MirageApi.Faults;

namespace Web.Management.MirageApi.Types
{
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class BatchResult
    {
        [System.Xml.Serialization.XmlElement, DataMember]
        public OperationResult[] results;
    }

    
}
