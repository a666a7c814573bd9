namespace Ralsalia.Common.SerializedObjects
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CertificateItem
    {

        private string hashField;

        private string dataField;

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Hash
        {
            get
            {
                return this.hashField;
            }
            set
            {
                this.hashField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }

        private bool Equals(CertificateItem cert)
        {
            if (ReferenceEquals(null, cert)) return false;
            if (ReferenceEquals(this, cert)) return true;
            return cert.Hash.Equals(this.Hash, System.StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(CertificateItem)) return false;
            return Equals((CertificateItem)obj);
        }

        public override int GetHashCode()
        {
            return this.Hash.ToLower().GetHashCode();
        }
    }
}
