/*
 * Represents one query filter condition as a field number, an operator and a value, marked for XML
 * and data-contract serialization. The field is stored as an int cast from ElementProperties. The
 * two abstract subclasses fix the value's type to string or ImageVersion for the concrete filters
 * built on them. Equality and hashing cover all three parts.
 */
namespace Ralsalia.Common.Filter
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// A filter description: Wraps an operator and a value.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DataContract]
    public class FilterDescription
    {
        /// <summary>
        /// Lets serializers create an instance and then set the properties one by one.
        /// </summary>
        public FilterDescription(){}

        public FilterDescription(ElementProperties field, QueryFilterOperator op, object value)
        {
            // Stored as an int, so serialized data carries a number. ToString casts it back to
            // ElementProperties for display.
            Field = (int)field;
            Operator = op;
            Value = value;
        }

        /// <summary>
        /// The field, over which the filter is applied.
        /// </summary>
        [DataMember]
        public int Field { get; set; }

        /// <summary>
        /// Gets or sets the operator.
        /// </summary>
        [DataMember]
        public QueryFilterOperator Operator { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        [DataMember]
        public object Value { get; set; }

        public override string ToString()
        {
            return ((ElementProperties)Field).ToString() + " " + Operator.DisplayStringValue + " " + Value;
        }

        #region Object Methods

        private bool Equals(FilterDescription other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Operator and Value go through static Equals, so nulls compare without throwing.
            // Value uses its own type's Equals, so a boxed 5 equals another boxed 5.
            return other.Field == Field && Equals(other.Operator, Operator) && Equals(other.Value, Value);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (FilterDescription)) return false;
            return Equals((FilterDescription) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Seeds the hash with the field number, then mixes in the operator and value
                // hashes with the multiply-by-397-then-XOR pattern. A null operator or value adds
                // 0, and unchecked lets the arithmetic wrap.
                var result = Field;
                result = (result*397) ^ (Operator != null ? Operator.GetHashCode() : 0);
                result = (result*397) ^ (Value != null ? Value.GetHashCode() : 0);
                return result;
            }
        }

        #endregion
    }

    [DataContract]
    public abstract class StringFilterDescription : FilterDescription
    {
        /// <summary>
        /// Typing value as string makes the compiler reject a non-string value for these filters.
        /// </summary>
        protected StringFilterDescription(
            ElementProperties elementProperties, QueryFilterOperator op, string value)
            : base(elementProperties, op, value){}
    }

    [DataContract]
    public abstract class ImageVersionFilterDescription : FilterDescription
    {
        /// <summary>
        /// Likewise restricts Value to an ImageVersion.
        /// </summary>
        protected ImageVersionFilterDescription(
            ElementProperties elementProperties, QueryFilterOperator op, ImageVersion value)
            : base(elementProperties, op, value){}
    }
}
