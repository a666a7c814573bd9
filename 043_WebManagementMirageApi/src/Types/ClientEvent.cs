/*
 * Data contract for a device event, carrying its ids, source, a counter and first and last times,
 * plus a small class of event type strings.
 */
using System;
using System.Runtime.Serialization;
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    //Device Events

    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class ClientEvent
    {
        [DataMember]
        public Id EventId { get; set; }

        [DataMember]
        public Id CvdId { get; set; }

        [DataMember]
        public Id DeviceId { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public int Counter { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime LastTime { get; set; }

        /// <summary>
        /// Still a DataMember, so it keeps serializing alongside EventType; Obsolete only raises
        /// warnings in code that uses it.
        /// </summary>
        [DataMember, Obsolete]
        public ClientEventType Type { get; set; }

        [DataMember, Since("5.3.0")]
        public string EventType { get; set; }
    }

    public class EventTypeString
    {
        /// <summary>
        /// Plain constants, not marked StringMember like the status classes.
        /// </summary>
        public const string JoinDomain = "JoinDomain";
        public const string ClientProgress = "ClientProgress";
    }
}
