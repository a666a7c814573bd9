using System;
using System.Xml.Schema;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    [DesignerCategoryAttribute("code")]
    public class SisVolumeConfig
    {
        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public SisConfig Config { get; set; }

        public static SisVolumeConfig GenerateDefaultVolumeConfig()
        {
            return new SisVolumeConfig
            {
                Config = new SisV2Config()
                {
                    AddExtension = true,
                    Extension = SisV2Config.SisDefaultExtension,
                    UseSis2 = true,
                }
            };
        }        
    }

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlIncludeAttribute(typeof(SisV2Config))]
    public abstract class SisConfig
    {
        public abstract int Version { get; }
    }

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    public class SisV2Config : SisConfig
    {
        public const string SisDefaultExtension = "vhm";

        private bool addExtensionField;

        private string extensionField;

        private bool useSis2Field;

        public override int Version
        {
            get { return 2; }
        }

        public SisV2Config()
        {
            this.useSis2Field = true;
        }

        /// <remarks/>
        [XmlAttribute]
        public bool AddExtension
        {
            get { return this.addExtensionField; }
            set { this.addExtensionField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public string Extension
        {
            get { return this.extensionField; }
            set { this.extensionField = value; }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValueAttribute(true)]
        public bool UseSis2
        {
            get { return this.useSis2Field; }
            set { this.useSis2Field = value; }
        }
    }
}
