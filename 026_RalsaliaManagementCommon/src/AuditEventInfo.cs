#pragma warning disable 1591

namespace Ralsalia.Management.Common
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using Ralsalia.Common.SerializedObjects;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class AuditEventInfo
    {
        private long id;
        private DateTime time;
        private AuditOperationCode operation;
        private string details;
        private string username;

        public override string ToString()
        {
            return string.Format(
                "[time={0},operation={1},details={2},username={3}]",
                this.Time,
                this.Operation,
                this.Details,
                this.Username);
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long ID
        {
            get { return this.id; }
            set { this.id = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Operation
        {
            get { return this.operation.String; }            
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public AuditOperationCode OperationCode
        {
            get { return this.operation; }
            set { this.operation = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Details
        {
            get { return this.details; }
            set { this.details = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime Time
        {
            get { return this.time; }
            set { this.time = value; }
        }
    }
}
