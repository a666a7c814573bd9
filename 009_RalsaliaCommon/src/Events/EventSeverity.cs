/*
 * Four byte-backed severity levels, written to XML as the digits "0" to "3" rather than their
 * names.
 */
namespace Ralsalia.Common.Events {
    using System.Xml.Serialization;

    [XmlType(Namespace="Ralsalia.Common.Events")]
    public enum EventSeverity : byte {

        [XmlEnum("0")]
        Critical,

        [XmlEnum("1")]
        Warning,

        [XmlEnum("2")]
        Info,

        [XmlEnum("3")]
        Detailed,
    }
}
