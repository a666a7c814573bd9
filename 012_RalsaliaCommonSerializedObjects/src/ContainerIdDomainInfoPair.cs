using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{

    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class ContainerIdDomainInfoPair
    {
        private ContainerId containerIdField;
        private DomainInfo domainInfoField;

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ContainerId ContainerId
        {
            get
            {
                return this.containerIdField;
            }
            set
            {
                this.containerIdField = value;
            }
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DomainInfo DomainInfo
        {
            get
            {
                return this.domainInfoField;
            }
            set
            {
                this.domainInfoField = value;
            }
        }

        public bool Equals(ContainerIdDomainInfoPair other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.containerIdField, this.containerIdField) && Equals(other.domainInfoField, this.domainInfoField);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(ContainerIdDomainInfoPair)) return false;
            return Equals((ContainerIdDomainInfoPair)obj);
        }

        public override int GetHashCode()
        {
            if (this.containerIdField == null)
            {
                return 0;
            }

            return this.containerIdField.GetHashCode();
        }
    }
}
