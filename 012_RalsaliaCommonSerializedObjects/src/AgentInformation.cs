using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System;
using System.Text;

namespace Ralsalia.Common.SerializedObjects {
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public class AgentInformation {
        
        private bool branchCastingEnabledField;
        
        private bool isReflectorField;
        
        private string siteField;
        
        private int listeningPortField;
        
        private bool isExternalField;
        
        private AddressItem[] localAddressesField;
        
        private AgentInformationDynamicParameterItem[] dynamicParametersField;
        
        private AddressItem currentAddressField;

        public override string ToString() {
            var builder = new StringBuilder(1024);
            builder.Append("[").
                AppendFormat("BranchCastingEnabled: {0}", this.branchCastingEnabledField).
                AppendFormat(", IsReflector: {0}", this.isReflectorField).
                AppendFormat(", IsExternal: {0}", this.isExternalField).
                AppendFormat(", CurrentAddressItem: {0}", this.currentAddressField).
                AppendFormat(", Site: {0}", this.siteField).
                AppendFormat(", ListeningPort: {0}", this.listeningPortField);
            if(this.localAddressesField != null) {
                foreach(var address in this.localAddressesField) {
                    builder.AppendFormat(", AddressItem: {0}", address);
                }
            }
            builder.Append("]");
            return builder.ToString();
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool BranchCastingEnabled {
            get {
                return this.branchCastingEnabledField;
            }
            set {
                this.branchCastingEnabledField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsReflector {
            get {
                return this.isReflectorField;
            }
            set {
                this.isReflectorField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Site {
            get {
                return this.siteField;
            }
            set {
                this.siteField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int ListeningPort {
            get {
                return this.listeningPortField;
            }
            set {
                this.listeningPortField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsExternal {
            get {
                return this.isExternalField;
            }
            set {
                this.isExternalField = value;
            }
        }
        
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public AddressItem[] LocalAddresses {
            get {
                return this.localAddressesField;
            }
            set {
                this.localAddressesField = value;
            }
        }
        
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("DynamicParameterItem", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public AgentInformationDynamicParameterItem[] DynamicParameters {
            get {
                return this.dynamicParametersField;
            }
            set {
                this.dynamicParametersField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public AddressItem CurrentAddress {
            get {
                return this.currentAddressField;
            }
            set {
                this.currentAddressField = value;
            }
        }

      public bool Equals(AgentInformation other) {
        if (ReferenceEquals(null, other)) {
          return false;
        }
        if (ReferenceEquals(this, other)) {
          return true;
        }
        return other.branchCastingEnabledField.Equals(this.branchCastingEnabledField) && other.isReflectorField.Equals(this.isReflectorField) && other.isExternalField.Equals(this.isExternalField) && Equals(other.siteField, this.siteField) && other.listeningPortField == this.listeningPortField && CollectionAsserter.AreEquivalent(other.localAddressesField, this.localAddressesField) && CollectionAsserter.AreEquivalent(other.dynamicParametersField, this.dynamicParametersField);
      }

      public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
          return false;
        }
        if (ReferenceEquals(this, obj)) {
          return true;
        }
        if (obj.GetType() != typeof (AgentInformation)) {
          return false;
        }
        return Equals((AgentInformation) obj);
      }

      public override int GetHashCode() {
        int result = this.branchCastingEnabledField.GetHashCode();
        result = (result * 397) ^ this.isReflectorField.GetHashCode();
        result = (result * 397) ^ this.isExternalField.GetHashCode();
        result = (result * 397) ^ (this.siteField != null ? this.siteField.GetHashCode() : 0);
        result = (result * 397) ^ this.listeningPortField;
        result = (result * 397) ^ CollectionHash(this.localAddressesField);
        result = (result * 397) ^ CollectionHash(this.dynamicParametersField);
        return result;
      }

      private static int CollectionHash<T>(T[] items) {
        int hash = 0;
        if (items != null) {
          foreach (var item in items) {
            hash = unchecked(hash + (item != null ? item.GetHashCode() : 0));
          }
        }
        return hash;
      }
    }
}
