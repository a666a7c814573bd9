#pragma warning disable 1591

namespace Ralsalia.Management.Common
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Ralsalia.Common.SerializedObjects;

    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class BIRulesDetailsInfo
    {
        private BIRulesId idField;
        private string nameField;
        private string descriptionField;
        private BiRulesStatus statusField;
        private DateTime creationDate;

        public override string ToString()
        {
            return string.Format("[id={0}, name={1}, status={2}]", this.BiRulesId, this.Name, this.Status);
        }

        public bool Equals(BIRulesDetailsInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(other.idField, this.idField) &&
                   Equals(other.nameField, this.nameField) &&
                   Equals(other.descriptionField, this.descriptionField) &&
                   Equals(other.statusField, this.statusField) &&
                   other.creationDate.Equals(this.creationDate);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return this.Equals(obj as BIRulesDetailsInfo);
        }

        public override int GetHashCode()
        {
            if (this.idField == null)
            {
                return 0;
            }
            return this.idField.GetHashCode();
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string Description
        {
            get { return this.descriptionField; }
            set { this.descriptionField = value; }
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public BiRulesStatus Status
        {
            get { return this.statusField; }
            set { this.statusField = value; }
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public BIRulesId BiRulesId
        {
            get { return this.idField; }
            set { this.idField = value; }
        }
    }
}
