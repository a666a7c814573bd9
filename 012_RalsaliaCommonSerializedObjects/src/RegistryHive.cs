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
    public class RegistryHive
    {
        private RegistryKeyPath[] keyToDeleteField;

        private RegistryKeyPath[] keyNotToDeleteWithoutBaseField;

        private RegistryKeyPath[] keyNotToOverrideField;

        private RegistryKeyPath[] keyToEnforceField;

        private RegistryValuePath[] valuesToDeleteField;

        private RegistryValuePath[] valuesNotToDeleteWithoutBaseField;

        private RegistryValuePath[] valuesNotToOverrideField;

        private RegistryValuePath[] valuesToEnforceField;

        private RegistryMergeValuePath[] multiStringValuesToMergeField;

        private RegistryMergeValuePath[] delimiterSeparatedValuesToMergeField;

        [XmlIgnore]
        public bool IsSoftwareHive { get; set; }

        /// <remarks/>
        [XmlElement("KeyToDelete", Form = XmlSchemaForm.Unqualified)]
        public RegistryKeyPath[] KeyToDelete
        {
            get { return this.keyToDeleteField; }
            set { this.keyToDeleteField = value; }
        }

        /// <remarks/>
        [XmlElement("KeyNotToDeleteWithoutBase", Form = XmlSchemaForm.Unqualified)]
        public RegistryKeyPath[] KeyNotToDeleteWithoutBase
        {
            get { return this.keyNotToDeleteWithoutBaseField; }
            set { this.keyNotToDeleteWithoutBaseField = value; }
        }

        /// <remarks/>
        [XmlElement("KeyNotToOverride", Form = XmlSchemaForm.Unqualified)]
        public RegistryKeyPath[] KeyNotToOverride
        {
            get { return this.keyNotToOverrideField; }
            set { this.keyNotToOverrideField = value; }
        }

        /// <remarks/>
        [XmlElement("KeyToEnforce", Form = XmlSchemaForm.Unqualified)]
        public RegistryKeyPath[] KeyToEnforce
        {
            get { return this.keyToEnforceField; }
            set { this.keyToEnforceField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RegistryValuePath[] ValuesToDelete
        {
            get { return this.valuesToDeleteField; }
            set { this.valuesToDeleteField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RegistryValuePath[] ValuesNotToDeleteWithoutBase
        {
            get { return this.valuesNotToDeleteWithoutBaseField; }
            set { this.valuesNotToDeleteWithoutBaseField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RegistryValuePath[] ValuesNotToOverride
        {
            get { return this.valuesNotToOverrideField; }
            set { this.valuesNotToOverrideField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RegistryValuePath[] ValuesToEnforce
        {
            get { return this.valuesToEnforceField; }
            set { this.valuesToEnforceField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RegistryMergeValuePath[] MultiStringValuesToMerge
        {
            get { return this.multiStringValuesToMergeField; }
            set { this.multiStringValuesToMergeField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Items", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RegistryMergeValuePath[] DelimiterSeparatedValuesToMerge
        {
            get { return this.delimiterSeparatedValuesToMergeField; }
            set { this.delimiterSeparatedValuesToMergeField = value; }
        }
    }
}
