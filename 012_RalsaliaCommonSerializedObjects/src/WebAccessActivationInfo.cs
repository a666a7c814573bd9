using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class WebAccessActivationInfo
    {
        private bool needsActivationField;
        private string customizedMessageField;

        [System.Xml.Serialization.XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool NeedsActivation
        {
            get { return needsActivationField; }
            set { needsActivationField = value; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (WebAccessActivationInfo)) return false;
            return Equals((WebAccessActivationInfo) obj);
        }

        public override string ToString()
        {
            return string.Format("NeedsActivation: {0}", NeedsActivation);
        }

        private bool Equals(WebAccessActivationInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.needsActivationField.Equals(needsActivationField) && Equals(other.customizedMessageField, customizedMessageField);
        }

        public override int GetHashCode()
        {
            return (needsActivationField.GetHashCode()*397) ^ (customizedMessageField != null ? customizedMessageField.GetHashCode() : 0);
        }

        [System.Xml.Serialization.XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string CustomizedMessage
        {
            get { return customizedMessageField; }
            set { customizedMessageField = value; }
        }
    }
}
