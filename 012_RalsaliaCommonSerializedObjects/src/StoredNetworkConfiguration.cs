using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public class StoredNetworkConfiguration
    {
        private NetworkAdapterConfig[] networkConfigField;
        protected bool Equals(StoredNetworkConfiguration other)
        {
            return networkConfigField == other.networkConfigField
                || (networkConfigField != null && other.networkConfigField != null
                    && networkConfigField.SequenceEqual(other.networkConfigField));
        }

        public override int GetHashCode()
        {
            if (networkConfigField == null)
                return 0;
            return networkConfigField.Aggregate(17, (h, c) => unchecked(h * 31 + (c == null ? 0 : c.GetHashCode())));
        }
        public override bool Equals(object o)
        {
            if (ReferenceEquals(null, o)) return false;
            if (ReferenceEquals(this, o)) return true;
            if (o.GetType() != GetType()) return false;
            return Equals((StoredNetworkConfiguration)o);
        }

        [XmlElement("NetworkConfig", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public NetworkAdapterConfig[] NetworkConfig
        {
            get
            {
                return this.networkConfigField;
            }
            set
            {
                this.networkConfigField = value;
            }
        }
    }
}
