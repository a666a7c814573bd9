/*
 * Byte-backed event categories written to XML as the digits "0" to "3", so renaming a member
 * leaves stored XML readable.
 */
namespace Ralsalia.Common.Events {
    using System.Xml.Serialization;

    [XmlType(Namespace="Ralsalia.Common.Events")]
    public enum EventType : byte {

        [XmlEnum("0")]
        Server,

        [XmlEnum("1")]
        Clients,

        [XmlEnum("2")]
        User,

        [XmlEnum("3")]
        ImageScanned,
    }
}
