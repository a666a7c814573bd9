using System;
using System.Text;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SingleCharacteristic
    {

        private string nameField;

        private string valueField;

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder(256);
            stringBuilder.AppendFormat("[Name: '{0}', Value: '{1}']",
                                       Name,
                                       Value);
            return stringBuilder.ToString();
        }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }
}
