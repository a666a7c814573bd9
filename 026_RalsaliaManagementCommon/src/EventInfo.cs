using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common.Resources;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common {
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class EventInfo {

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ralsalia.Common.SerializedObjects.EventId Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ralsalia.Common.SerializedObjects.ContainerId ContainerId {
            get {
                return this.containerIdField;
            }
            set {
                this.containerIdField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ralsalia.Common.SerializedObjects.PvdId CvdId {
            get {
                return this.cvdIdField;
            }
            set {
                this.cvdIdField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public sbyte Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ExceptionDescription {
            get {
                return this.exceptionDescription;
            }
            set {
                this.exceptionDescription = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string[] LongDescriptionParams {
            get {
                return this.longDescriptionParams;
            }
            set {
                this.longDescriptionParams = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public sbyte Severity {
            get {
                return this.severityField;
            }
            set {
                this.severityField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "time")]
        public System.DateTime StartTime {
            get {
                return this.startTimeField;
            }
            set {
                this.startTimeField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "time")]
        public System.DateTime LastTime {
            get {
                return this.lastTimeField;
            }
            set {
                this.lastTimeField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool Ack {
            get {
                return this.ackField;
            }
            set {
                this.ackField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ralsalia.Common.SerializedObjects.ShortDescriptionCode ShortDescriptionCode {
            get {
                return this.shortDescriptionField;
            }
            set {
                this.shortDescriptionField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ShortDescription {
            get { return this.shortDescriptionField.String; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string LongDescription{
            get { return this.longDescriptionField.String; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ralsalia.Common.SerializedObjects.LongDescriptionCode LongDescriptionCode {
            get {
                return this.longDescriptionField;
            }
            set {
                this.longDescriptionField = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Counter {
            get {
                return this.counter;
            }
            set {
                this.counter = value;
            }
        }


        public virtual EventId EventId {
            get {
                return idField;
            }
            set {
                idField = value == null ? null : new EventId(value.Id);
            }
        }

        public override string ToString() {
            return string.Format("[device-id={0},event-type={1},event-source={2},event-severity={3},start-time={4}," +
                "short-description={5},long-description={6},exception-description={7},counter={8},acknoledged={9}]",
                ContainerId, Type, Source, Severity, StartTime, ShortDescription, LongDescription, ExceptionDescription,
                Counter, Ack);
        }

        private Ralsalia.Common.SerializedObjects.EventId idField;
        private Ralsalia.Common.SerializedObjects.ContainerId containerIdField;
        private Ralsalia.Common.SerializedObjects.PvdId cvdIdField;
        private sbyte typeField;
        private string sourceField;
        private sbyte severityField;
        private System.DateTime startTimeField;
        private System.DateTime lastTimeField;
        private bool ackField;
        private Ralsalia.Common.SerializedObjects.ShortDescriptionCode shortDescriptionField;
        private Ralsalia.Common.SerializedObjects.LongDescriptionCode longDescriptionField;
        private string exceptionDescription;
        private string[] longDescriptionParams;
        private int counter;
    }
}
