using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class BiRules {
        
        private ImageArea doNotDownloadAsImageAreaField;

        private ImageArea doNotDownloadAsLayerField;

        private ImageArea doNotOverrideByImageAreaField;

        private ImageArea doNotDeleteWithoutBaseAreaField;

        private ImageArea doNotDeleteByImageAreaField;

        private ImageArea highestWinsAreaField;

        private RegistryHive systemHiveField;
        
        private RegistryHive softwareHiveField;
        
        private RegistryHive defaultHiveField;

        private RegistryHive layerSystemHiveField;

        private RegistryHive layerSoftwareHiveField;

        private RegistryHive layerDefaultHiveField;

        private RegistryHive layerCaptureSystemHiveField;

        private RegistryHive layerCaptureSoftwareHiveField;

        private RegistryHive layerCaptureDefaultHiveField;

        private RegistryHive cocatoCaptureSoftwareHiveField;

        private RegistryHive cocatoCaptureSystemHiveField;

        private RegistryHive cocatoCaptureDefaultHiveField;

        public override string ToString()
        {
            var relevantObjects = doNotDownloadAsImageAreaField == null ? "Null" : doNotDownloadAsImageAreaField.ToString();
            var ignoreObjects = doNotOverrideByImageAreaField == null ? "Null" : doNotOverrideByImageAreaField.ToString();
            
            var systemReg = systemHiveField == null ? "Null" : systemHiveField.ToString();
            var softwareReg = softwareHiveField == null ? "Null" : softwareHiveField.ToString();
            var defaultReg = defaultHiveField == null ? "Null" : defaultHiveField.ToString();
            
            return string.Format("DoNotDownloadAsImageAreaField: {0}, DoNotOverrideByImageAreaField: {1}, SystemHiveField: {2}, " + 
                                    "SoftwareHiveField: {3}, DefaultHiveField: {4}", relevantObjects, ignoreObjects, systemReg, softwareReg, defaultReg);
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageArea DoNotDownloadAsImageArea {
            get {
                return this.doNotDownloadAsImageAreaField;
            }
            set {
                this.doNotDownloadAsImageAreaField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageArea DoNotDownloadAsLayer
        {
            get
            {
                return this.doNotDownloadAsLayerField;
            }
            set
            {
                this.doNotDownloadAsLayerField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageArea DoNotOverrideByImageArea
        {
            get
            {
                return this.doNotOverrideByImageAreaField;
            }
            set
            {
                this.doNotOverrideByImageAreaField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageArea DoNotDeleteWithoutBaseArea
        {
            get
            {
                return this.doNotDeleteWithoutBaseAreaField;
            }
            set
            {
                this.doNotDeleteWithoutBaseAreaField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageArea DoNotDeleteByImageArea
        {
            get
            {
                return this.doNotDeleteByImageAreaField;
            }
            set
            {
                this.doNotDeleteByImageAreaField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageArea HighestWinsArea
        {
            get
            {
                return this.highestWinsAreaField;
            }
            set
            {
                this.highestWinsAreaField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive SystemHive {
            get {
                return this.systemHiveField;
            }
            set {
                this.systemHiveField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive SoftwareHive {
            get {
                return this.softwareHiveField;
            }
            set {
                this.softwareHiveField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive DefaultHive {
            get {
                return this.defaultHiveField;
            }
            set {
                this.defaultHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive LayerSystemHive
        {
            get
            {
                return this.layerSystemHiveField;
            }
            set
            {
                this.layerSystemHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive LayerSoftwareHive
        {
            get
            {
                return this.layerSoftwareHiveField;
            }
            set
            {
                this.layerSoftwareHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive LayerDefaultHive
        {
            get
            {
                return this.layerDefaultHiveField;
            }
            set
            {
                this.layerDefaultHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive LayerCaptureSystemHive
        {
            get
            {
                return this.layerCaptureSystemHiveField;
            }
            set
            {
                this.layerCaptureSystemHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive LayerCaptureSoftwareHive
        {
            get
            {
                return this.layerCaptureSoftwareHiveField;
            }
            set
            {
                this.layerCaptureSoftwareHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive LayerCaptureDefaultHive
        {
            get
            {
                return this.layerCaptureDefaultHiveField;
            }
            set
            {
                this.layerCaptureDefaultHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive CocatoCaptureSoftwareHive
        {
            get
            {
                return this.cocatoCaptureSoftwareHiveField;
            }
            set
            {
                this.cocatoCaptureSoftwareHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive CocatoCaptureSystemHive
        {
            get
            {
                return this.cocatoCaptureSystemHiveField;
            }
            set
            {
                this.cocatoCaptureSystemHiveField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RegistryHive CocatoCaptureDefaultHive
        {
            get
            {
                return this.cocatoCaptureDefaultHiveField;
            }
            set
            {
                this.cocatoCaptureDefaultHiveField = value;
            }
        }
    }
}
