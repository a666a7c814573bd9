using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [DebuggerStepThrough]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DesignerCategory("code")]
    public class NetworkAdapterConfig
    {
        private string macAddressField;
        private bool dhcpEnabledField;
        private string[] ipsField;
        private string captionField;
        private string dNSServerSearchOrderField;
        private string[] ipSubnetsField;
        private string[] defaultIPGatewaysField;
        private ushort[] gatewayCostMetricField;
        private string wINSPrimaryServerField;
        private string wINSSecondaryServerField;

        public override int GetHashCode()
        {
            int hashCode = (macAddressField != null ? macAddressField.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ dhcpEnabledField.GetHashCode();
            hashCode = (hashCode * 397) ^ ArrayHashCode(ipsField);
            hashCode = (hashCode * 397) ^ (captionField != null ? captionField.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (dNSServerSearchOrderField != null ? dNSServerSearchOrderField.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ArrayHashCode(ipSubnetsField);
            hashCode = (hashCode * 397) ^ ArrayHashCode(defaultIPGatewaysField);
            hashCode = (hashCode * 397) ^ ArrayHashCode(gatewayCostMetricField);
            hashCode = (hashCode * 397) ^ (wINSPrimaryServerField != null ? wINSPrimaryServerField.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (wINSSecondaryServerField != null ? wINSSecondaryServerField.GetHashCode() : 0);
            return hashCode;
        }
        private static int ArrayHashCode<T>(T[] array)
        {
            if (array == null)
                return 0;
            int hash = 0;
            foreach (T item in array)
                hash = (hash * 397) ^ (item != null ? item.GetHashCode() : 0);
            return hash;
        }
        protected bool Equals(NetworkAdapterConfig other)
        {
            return string.Equals(macAddressField, other.macAddressField) && dhcpEnabledField.Equals(other.dhcpEnabledField) && ArrayAreEquals(ipsField, other.ipsField) && string.Equals(captionField, other.captionField) && string.Equals(dNSServerSearchOrderField, other.dNSServerSearchOrderField) && ArrayAreEquals(ipSubnetsField, other.ipSubnetsField) && ArrayAreEquals(defaultIPGatewaysField, other.defaultIPGatewaysField) && ArrayAreEquals(gatewayCostMetricField, other.gatewayCostMetricField) && string.Equals(wINSPrimaryServerField, other.wINSPrimaryServerField) && string.Equals(wINSSecondaryServerField, other.wINSSecondaryServerField);
        }
        private bool ArrayAreEquals(string[] first, string[] second)
        {
            if (first == null || second == null)
                return first == second;
            if (first.Length != second.Length)
                return false;
            for (int i = 0; i < first.Length; i++)
            {
                if (!first[i].Equals(second[i]))
                    return false;
            }

            return true;           
        }

        private bool ArrayAreEquals(ushort[] first, ushort[] second)
        {
            if (first == null || second == null)
                return first == second;
            if (first.Length != second.Length)
                return false;
            for (int i = 0; i < first.Length; i++)
            {
                if (!first[i].Equals(second[i]))
                    return false;
            }

            return true;
        }
        public override bool Equals(object o)
        {
            if (ReferenceEquals(null, o)) return false;
            if (ReferenceEquals(this, o)) return true;
            if (o.GetType() != GetType()) return false;
            return Equals((NetworkAdapterConfig)o);
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MacAddress
        {
            get
            {
                return this.macAddressField;
            }
            set
            {
                this.macAddressField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool DhcpEnabled
        {
            get
            {
                return this.dhcpEnabledField;
            }
            set
            {
                this.dhcpEnabledField = value;
            }
        }

        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("Ip", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] Ips
        {
            get
            {
                return this.ipsField;
            }
            set
            {
                this.ipsField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Caption
        {
            get
            {
                return this.captionField;
            }
            set
            {
                this.captionField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DNSServerSearchOrder
        {
            get
            {
                return this.dNSServerSearchOrderField;
            }
            set
            {
                this.dNSServerSearchOrderField = value;
            }
        }

        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("Subnet", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] ipSubnets
        {
            get
            {
                return this.ipSubnetsField;
            }
            set
            {
                this.ipSubnetsField = value;
            }
        }

        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("DefaultIPGateway", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] DefaultIPGateways
        {
            get
            {
                return this.defaultIPGatewaysField;
            }
            set
            {
                this.defaultIPGatewaysField = value;
            }
        }

        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("CostMetric", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public ushort[] GatewayCostMetric
        {
            get
            {
                return this.gatewayCostMetricField;
            }
            set
            {
                this.gatewayCostMetricField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string WINSPrimaryServer
        {
            get
            {
                return this.wINSPrimaryServerField;
            }
            set
            {
                this.wINSPrimaryServerField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string WINSSecondaryServer
        {
            get
            {
                return this.wINSSecondaryServerField;
            }
            set
            {
                this.wINSSecondaryServerField = value;
            }
        }
    }
}
