/*
 * Serializable data contract describing one layer assignment: which CVD and layer it concerns, the
 * user, its status and type as plain strings, a numeric progress value and a task name.
 */
using System;
using System.Runtime.Serialization;
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    [Since("5.5.0"), DataContract(Namespace = "evteto.mirage.mit.types")]
    public class AssignmentDetails
    {
        [DataMember]
        public Id Id { get; set; }

        [DataMember]
        public Id CvdId { get; set; }

        [DataMember]
        public string CvdName { get; set; }

        /// <summary>
        /// Typed ImageId rather than Id, unlike the other identifiers in this class.
        /// </summary>
        [DataMember]
        public ImageId LayerId { get; set; }

        [DataMember]
        public string LayerName { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public Int64 Progress { get; set; }

        [DataMember]
        public string TaskName { get; set; }
    }
}
