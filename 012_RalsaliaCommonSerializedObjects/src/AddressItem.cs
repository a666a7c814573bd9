using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System;
namespace Ralsalia.Common.SerializedObjects {
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public class AddressItem {
        
        private string addressField;
        
        private string subnetField;
        
        private bool acceptsConnectionsField;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Address {
            get {
                return this.addressField;
            }
            set {
                this.addressField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Subnet {
            get {
                return this.subnetField;
            }
            set {
                this.subnetField = value;
            }
        }
        
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool AcceptsConnections {
            get {
                return this.acceptsConnectionsField;
            }
            set {
                this.acceptsConnectionsField = value;
            }
        }

        public override string ToString() {
            return string.Format("[Address={0}, Subnet={1}, AcceptsConnections={2}]", 
                this.Address, this.Subnet, this.AcceptsConnections);
        }

        public bool Equals(AddressItem other) {
          if (ReferenceEquals(null, other)) {
            return false;
          }
          if (ReferenceEquals(this, other)) {
            return true;
          }
          return Equals(other.addressField, this.addressField) && Equals(other.subnetField, this.subnetField) && other.acceptsConnectionsField.Equals(this.acceptsConnectionsField);
        }

        public override bool Equals(object obj) {
          if (ReferenceEquals(null, obj)) {
            return false;
          }
          if (ReferenceEquals(this, obj)) {
            return true;
          }
          if (obj.GetType() != typeof (AddressItem)) {
            return false;
          }
          return Equals((AddressItem) obj);
        }

        public override int GetHashCode() {
          unchecked {
            int result = (this.addressField != null ? this.addressField.GetHashCode() : 0);
            result = (result * 397) ^ (this.subnetField != null ? this.subnetField.GetHashCode() : 0);
            result = (result * 397) ^ this.acceptsConnectionsField.GetHashCode();
            return result;
          }
        }
    }
}
