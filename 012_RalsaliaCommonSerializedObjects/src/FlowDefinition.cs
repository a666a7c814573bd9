/*
 * Describes a flow by its name and a list of validation strings for XML serialization. FlowName
 * stores nothing itself: it casts to and from the integer FlowNameCode, while the validations
 * serialize as an array of CustomedValidations items.
 */
#pragma warning disable 1591

namespace Ralsalia.Common.SerializedObjects {
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class FlowDefinition
    {
        private string[] validationsField;

        private int flowNameCodeField;

        public FlowEnumeration FlowName {
            // The cast does not check the value, so a code with no matching FlowEnumeration member
            // comes back as an undefined enum value instead of raising an error.
            get { return (FlowEnumeration)this.FlowNameCode; }
            set { this.FlowNameCode = (int) value; }
        }

        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Form = global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("CustomedValidations", Form = global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] Validations {
            get {
                return this.validationsField;
            }
            set {
                this.validationsField = value;
            }
        }

        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Form = global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int FlowNameCode {
            get {
                return this.flowNameCodeField;
            }
            set {
                this.flowNameCodeField = value;
            }
        }
    }
}
