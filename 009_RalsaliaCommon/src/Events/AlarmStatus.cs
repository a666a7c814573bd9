/*
 * Byte-backed open/closed alarm status, written to XML as "0" or "1" instead of its member name.
 */
namespace Ralsalia.Common.Events {
    using System.Xml.Serialization;

    [XmlType(Namespace="Ralsalia.Common.Events")]
    public enum AlarmStatus : byte {

        [XmlEnum("0")]
        Open,

        [XmlEnum("1")]
        Closed,
    }
}
