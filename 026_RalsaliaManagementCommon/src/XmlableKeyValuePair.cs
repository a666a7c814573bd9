using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// KeyValuePair that can be serialized into XML.
    /// </summary>
    /// <typeparam name="K">Key type.</typeparam>
    /// <typeparam name="V">Value type.</typeparam>
    [SuppressMessage("NDepend.Check", "AvoidDeadFields", Justification = "Used by reflection"),
    SuppressMessage("NDepend.Check", "AvoidUnusedMethods", Justification = "Used by reflection"),
    SuppressMessage("NDepend.Check", "AvoidWarnings", Justification = "Used by reflection"), XmlType("XmlableKeyValuePair")]
    public struct XmlableKeyValuePair<K, V>
    {
        /// <summary>
        /// Constructs a new key value pair.
        /// </summary>
        /// <param name="k">The key.</param>
        /// <param name="v">The value.</param>
        public XmlableKeyValuePair(K k, V v)
            : this()
        {
            // The constructor chains to this() because a struct must assign its auto-property
            // backing fields before the properties can be set.
            this.Key = k;
            // The pair is a mutable struct with public setters, so XmlSerializer can fill it. A
            // copy changed after serialization does not affect the original.
            this.Value = v;
        }

        /// <summary>
        /// Gets or sets the current key.
        /// </summary>
        public K Key { get; set; }

        /// <summary>
        /// Gets or sets correpsonding value.
        /// </summary>
        public V Value { get; set; }
    }
}
