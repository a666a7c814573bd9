using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class LocalState
    {
        private PvdInfo pvdInfoField;

        private ServerInfo serverInfoField;

	    public LocalState() {}
	    public LocalState(PvdInfo pvdInfo, ServerInfo serverInfo)
	    {
		    PvdInfo = pvdInfo;
		    ServerInfo = serverInfo;
	    }
        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public PvdInfo PvdInfo
        {
            get { return this.pvdInfoField; }
            set { this.pvdInfoField = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public ServerInfo ServerInfo
        {
            get { return this.serverInfoField; }
            set { this.serverInfoField = value; }
        }

	    public override string ToString()
	    {
		    return string.Format("Pvd: {0}, Server: {1}", PvdInfo, ServerInfo);
	    }
    }
}
