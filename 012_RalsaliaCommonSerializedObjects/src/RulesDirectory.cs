using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class RulesDirectory
    {
        private string pathField;

        private bool recursiveField;

        private string filterField;

        public override string ToString()
        {
            return string.Format("PathField: {0}, RecursiveField: {1}, FilterField: {2}", pathField, recursiveField, filterField);
        }

        /// <remarks/>
        [XmlAttribute]
        public string path
        {
            get { return this.pathField; }
            set { this.pathField = value; }
        }

        /// <remarks/>
        [XmlAttributeAttribute]
        public bool recursive
        {
            get { return this.recursiveField; }
            set { this.recursiveField = value; }
        }

        /// <remarks/>
        [XmlAttributeAttribute]
        public string filter
        {
            get { return this.filterField; }
            set { this.filterField = value; }
        }
    }
}
