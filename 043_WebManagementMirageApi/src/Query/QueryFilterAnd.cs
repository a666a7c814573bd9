/*
 * Container filter whose Filters array holds child filters, including nested And and Or
 * containers.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Web.Management.MirageApi.Query
{
    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public class QueryFilterAnd : QueryFilter, IQueryFilterContainer
    {
        [DataMember]
        [XmlElement]
        public QueryFilter[] Filters { get; set; }
    }
}
