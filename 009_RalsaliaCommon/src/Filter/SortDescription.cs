/*
 * Describes one sort key: the property to sort by, the order, and an optional projection on that
 * property. XML serialization writes the first two as attributes and the projection as a child
 * element. Equality, hashing and ToString all take the projection into account.
 */
using System.Xml.Serialization;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Ralsalia.Common.Filter
{
    [Serializable()]
    [DesignerCategory("code")]
    [DebuggerStepThrough]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class SortDescription
    {
        public SortDescription()
        {
        }

        /// <summary>
        /// Leaves Projection null; ToString then omits it and GetHashCode counts it as 0.
        /// </summary>
        public SortDescription(ElementProperties sortBy, ElementsOrder order)
        {
            SortBy = sortBy;
            Order = order;
            Projection = null;
        }

        public SortDescription(ElementProperties sortBy, ElementsOrder order, ProjectionDescription projectionDescription)
        {
            SortBy = sortBy;
            Order = order;
            Projection = projectionDescription;
        }

        [XmlAttribute()]
        public ElementProperties SortBy { get; set; }

        [XmlAttribute()]
        public ElementsOrder Order { get; set; }

        [XmlElement()]
        public ProjectionDescription Projection { get; set; }

        #region Equals/HashCode

        public bool Equals(SortDescription other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;

            // Projection is compared with object.Equals, and ProjectionDescription does not
            // override Equals. Two separately built projections with the same values therefore
            // make the descriptions unequal, while two null projections compare equal.
            return Equals(other.SortBy, SortBy) && Equals(other.Order, Order) && Equals(Projection, other.Projection);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(SortDescription)) return false;
            return Equals((SortDescription)obj);
        }

        public override int GetHashCode()
        {
            // SortBy's hash is multiplied by 397, the projection hash is added, and Order's hash
            // is XORed in. With no projection the result is (SortBy hash * 397) ^ Order hash.
            int hash1 = SortBy.GetHashCode() * 397;
            int hash2 = Projection != null ? Projection.GetHashCode() : 0;
            int hash3 = Order.GetHashCode();

            return (hash1 + hash2) ^ hash3;
        }

        #endregion

        public override string ToString()
        {
            // With a projection, the text gains ",Projection: " followed by the projection's
            // bracketed form. Without one, the format leaves a trailing space.
            var projection = Projection != null ? ",Projection: " + Projection : string.Empty;
            return string.Format("SortBy: {0}, Order: {1} {2}", SortBy, Order, projection);
        }
    }
}
