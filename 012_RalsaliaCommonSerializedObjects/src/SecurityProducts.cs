using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
	public class SecurityProducts 
	{
        private string[] antiVirusProductField;

        private string[] firewallProductField;

        private string[] antiSpywareProductField;

	    public SecurityProducts()
    	{
            this.antiVirusProductField = new string[0];
            this.antiSpywareProductField = new string[0];
            this.firewallProductField = new string[0];
    	}

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public string[] AntiVirusProduct
        {
            get { return this.antiVirusProductField; }
            set { this.antiVirusProductField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public string[] FirewallProduct
        {
            get { return this.firewallProductField; }
            set { this.firewallProductField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public string[] AntiSpywareProduct
        {
            get { return this.antiSpywareProductField; }
            set { this.antiSpywareProductField = value; }
        }
	}
}
