using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    [DesignerCategoryAttribute("code")]
    public class LicenseKey
    {
        private int biid;

        private string name;

        private string license;

        private string description;

        private long id;

        [XmlAttribute]
        public virtual long Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        [XmlAttribute]
        public virtual int BiId
        {
            get { return this.biid; }
            set { this.biid = value; }
        }

        [XmlAttribute]
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        [XmlAttribute]
        public virtual string License
        {
            get { return this.license; }
            set { this.license = value; }
        }

        [XmlAttribute]
        public virtual string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public virtual bool Equals(LicenseKey other)
        {
            if (ReferenceEquals(null, other)) return false;

            if (ReferenceEquals(this, other)) return true;

            return BiId.Equals(other.BiId)
                && Equals(Name, other.Name)
                && Equals(License, other.License);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType()) return false;

            return Equals((LicenseKey)obj);
        }

        public override int GetHashCode()
        {
            var result = BiId.GetHashCode();

            result = result * 397 ^ (Name == null ? 0 : Name.GetHashCode());

            result = result * 397 ^ (License == null ? 0 : License.GetHashCode());

            return result;
        }

        public override string ToString()
        {
            return string.Format("Bi: {0},  Product name: {1}, License key: {2}, Description: {3}.",
                BiId, Name, License, Description);
        }
    }
}
