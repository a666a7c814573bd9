namespace Ralsalia.Common.SerializedObjects
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false, Namespace = "")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class CertificateBundle
    {
        private CertificateItem[] certificatesField;
        private string systemEfsHashField;

        [XmlElement("Certificates", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public CertificateItem[] Certificates
        {
            get
            {
                return this.certificatesField;
            }
            set
            {
                this.certificatesField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string SystemEfsHash
        {
            get
            {
                return this.systemEfsHashField;
            }
            set
            {
                this.systemEfsHashField = value;
            }
        }

        public static CertificateBundle CreateEmptyBundle()
        {
            return new CertificateBundle { Certificates = new CertificateItem[0] };
        }
    }
}
