/*
 * Data contract describing a collection by id, name and description; nothing here requires any of
 * the three to be set.
 */
using System.Runtime.Serialization;
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    [Since("5.3.0")]
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class CollectionDetails
    {
        [DataMember]
        public Id Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
