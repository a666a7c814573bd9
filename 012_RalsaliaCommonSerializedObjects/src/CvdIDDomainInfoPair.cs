/*
 * Pairs a PVD id with domain information as an XML-serializable object, writing both as
 * unqualified child elements. Equality needs both parts to be equal by their own Equals, while the
 * hash uses only the id, so pairs that differ only in domain info fall into the same bucket.
 */
#pragma warning disable 1591

namespace Ralsalia.Common.SerializedObjects {
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CvdIdDomainInfoPair : System.IEquatable<CvdIdDomainInfoPair>
    {
        private PvdId pvdIdField;

        private DomainInfo domainInfoField;

        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Form = global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PvdId PvdId {
            get {
                return this.pvdIdField;
            }
            set {
                this.pvdIdField = value;
            }
        }

        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Form = global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DomainInfo DomainInfo {
            get {
                return this.domainInfoField;
            }
            set {
                this.domainInfoField = value;
            }
        }

        ///<remarks />
        public bool Equals(CvdIdDomainInfoPair other)
        {

            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // object.Equals returns true when both sides are null and otherwise defers to the
            // first argument's Equals, so two pairs with null ids and null domain info compare
            // equal.
            return Equals(other.pvdIdField, pvdIdField) && Equals(other.domainInfoField, domainInfoField);
        }

        ///<remarks />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps subclass instances from comparing equal, so equality
            // stays symmetric.
            if (obj.GetType() != typeof(CvdIdDomainInfoPair)) return false;
            return Equals((CvdIdDomainInfoPair)obj);
        }

        ///<remarks/>
        public override int GetHashCode()
        {
            // A null id hashes to 0, mirroring the null-tolerant comparison in Equals; leaving
            // DomainInfo out only makes the hash coarser than equality.
            if (pvdIdField == null)
            {
                return 0;
            }

            return pvdIdField.GetHashCode();
        }

    }
}
