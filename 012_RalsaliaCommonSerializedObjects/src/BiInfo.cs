using System;
using System.Diagnostics;
using System.CodeDom.Compiler;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class BiInfo {

        public static readonly BiInfo EmptyBiInfo = BuildEmptyBiInfo();

        private ImageIdentifier idField;
        private string nameField;
        private string descriptionField;
        private long totalFilesField;
        private long totalSizeField;
        private int osVersionField;
        private string vendorField;
        private LicenseKey[] licenseKeysField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageIdentifier Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TotalFiles {
            get {
                return this.totalFilesField;
            }
            set {
                this.totalFilesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TotalSize {
            get {
                return this.totalSizeField;
            }
            set {
                this.totalSizeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int OsVersion {
            get {
                return this.osVersionField;
            }
            set {
                this.osVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Vendor {
            get {
                return this.vendorField;
            }
            set {
                this.vendorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("LicenseKeys", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public LicenseKey[] LicenseKeys {
            get {
                return this.licenseKeysField;
            }
            set {
                this.licenseKeysField = value;
            }
        }

        private static BiInfo BuildEmptyBiInfo()
        {
            return new BiInfo
                       {
                           Id = ImageIdentifier.InvalidImageIdentifier,
                           Name = "",
                           Description = "",
                           TotalFiles = 0,
                           TotalSize = 0,
                           OsVersion = 0,
                           Vendor = "",
                           LicenseKeys = null
                       };
        }

        public override string ToString()
        {
            return string.Format("Id {0} Name {1} Description {2} TotalFiles {3} TotalSize {4} OsVersion {5} Vendor {6}", Id, Name, Description, TotalFiles, TotalSize, OsVersion, Vendor);
        }
    }
}
