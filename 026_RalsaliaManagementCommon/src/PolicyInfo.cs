using System;
using System.Text;
using System.ServiceModel;
using System.Xml.Serialization;
using System.Security.Principal;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Encoding = System.Text.Encoding;

namespace Ralsalia.Management.Common
{
    [Serializable]
    [System.ComponentModel.DesignerCategory("code")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.1432")]
    [System.Diagnostics.DebuggerStepThrough]
    [XmlType(AnonymousType = true)]
    public class PolicyInfo
    {
        public override string ToString()
        {
            return string.Format("[id={0},version={1},path={2},name={3}]", PolicyIdentifier.ID, PolicyIdentifier.Version, Path, Name);
        }

        public virtual bool Equals(PolicyInfo obj)
        {
            if (object.ReferenceEquals(null, obj))
            {
                return false;
            }
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj.PolicyIdentifier, PolicyIdentifier) && Equals(obj.Name, Name) && Equals(obj.Path, Path);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PolicyInfo))
            {
                return false;
            }
            return Equals((PolicyInfo) obj);
        }
        public override int GetHashCode()
        {
            unchecked
            {
                int result = (PolicyIdentifier != null) ? PolicyIdentifier.GetHashCode() : 0;
                result = (result * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                result = (result * 397) ^ (Path != null ? Path.GetHashCode() : 0);
                return result;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual System.DateTime CreationDate
        {
            get { return this.creationDate; }
            set { this.creationDate = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }


        #region Private members
        private int idField;
        private PolicyIdentifier policyIdentifierField;
        private string nameField;
        private string pathField;
        private long numOfCVDsField;
        private string description;
        private System.DateTime creationDate;
        private bool isDefaultPolicy;
        private bool imageManagementOnly;
        #endregion

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int ID
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PolicyIdentifier PolicyIdentifier
        {
            get
            {
                return this.policyIdentifierField;
            }
            set
            {
                this.policyIdentifierField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Path
        {
            get
            {
                return this.pathField;
            }
            set
            {
                this.pathField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long NumOfCVDs
        {
            get
            {
                return this.numOfCVDsField;
            }
            set
            {
                this.numOfCVDsField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsDefaultPolicy
        {
            get { return isDefaultPolicy; }
            set { isDefaultPolicy = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool ImageManagementOnly
        {
            get { return imageManagementOnly; }
            set { imageManagementOnly = value; }
        }
    }
}
