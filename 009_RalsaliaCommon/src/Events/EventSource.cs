/*
 * Int-backed and without XmlEnum attributes, so XML serialization writes member names.
 */
namespace Ralsalia.Common.Events {
    using System.Xml.Serialization;

    [XmlType(Namespace="Ralsalia.Common.Events")]
    public enum EventSource {
        Server,
        Management,
        Tools,
        Tests,
    }
}
