using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Ralsalia.Common.SerializedObjects
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class SingleEvent
    {
        private int xmlEventTypeField;

        private int xmlEventSeverityField;

        private long shortDescriptionField;

        private long longDescriptionField;

        private string exceptionDescriptionField;

        private System.DateTime xmlEventDateTimeField;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public int XmlEventType
        {
            get { return this.xmlEventTypeField; }
            set { this.xmlEventTypeField = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public int XmlEventSeverity
        {
            get { return this.xmlEventSeverityField; }
            set { this.xmlEventSeverityField = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public long ShortDescription
        {
            get { return this.shortDescriptionField; }
            set { this.shortDescriptionField = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public long LongDescription
        {
            get { return this.longDescriptionField; }
            set { this.longDescriptionField = value; }

        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string ExceptionDescription
        {
            get { return this.exceptionDescriptionField; }
            set { this.exceptionDescriptionField = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public System.DateTime XmlEventDateTime
        {
            get { return this.xmlEventDateTimeField; }
            set { this.xmlEventDateTimeField = value; }
        }

        public SingleEvent(int typeCode, int severity, long shortDescription, long longDescription, string exceptionDescription, System.DateTime dateTime)
        {
            TypeCode = typeCode;
            Severity = severity;
            ShortDescription = shortDescription;
            LongDescription = longDescription;
            ExceptionDescription = exceptionDescription;
            EventDateTime = dateTime;
        }

        public SingleEvent()
        {
        }

        [XmlIgnore]
        public int TypeCode
        {
            get { return XmlEventType; }
            set { XmlEventType = value; }
        }

        [XmlIgnore]
        public int Severity
        {
            get { return XmlEventSeverity; }
            set { XmlEventSeverity = value; }
        }

        [XmlIgnore]
        public System.DateTime EventDateTime
        {
            get { return XmlEventDateTime; }
            set { XmlEventDateTime = value; }
        }

        public bool Equals(SingleEvent other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.Severity == Severity &&
                   other.TypeCode == TypeCode &&
                   other.ExceptionDescription == ExceptionDescription &&
                   other.LongDescription == LongDescription &&
                   other.ShortDescription == ShortDescription &&
                   other.EventDateTime == EventDateTime;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(SingleEvent)) return false;
            return Equals((SingleEvent)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = Severity.GetHashCode();
                result = (result * 397) ^ TypeCode.GetHashCode();
                result = (result * 397) ^ (ExceptionDescription != null ? ExceptionDescription.GetHashCode() : 0);
                result = (result * 397) ^ LongDescription.GetHashCode();
                result = (result * 397) ^ ShortDescription.GetHashCode();
                result = (result * 397) ^ EventDateTime.GetHashCode();
                return result;
            }
        }

    }
}
