using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class BIRulesId
    {
        public static readonly BIRulesId InvalidId = new BIRulesId(0);
        
        private int idField;

        public BIRulesId(int id)
        {
            idField = id;
        }

        public bool Equals(BIRulesId other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.idField == idField;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj as BIRulesId);
        }

        public override int GetHashCode()
        {
            return idField;
        }

        public override string ToString()
        {
            return idField.ToString();
        }

        public static BIRulesId Parse(string id)
        {
            return new BIRulesId(int.Parse(id));
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
    }
}
