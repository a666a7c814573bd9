#pragma warning disable 1591

namespace Ralsalia.Management.Common
{
    using System.Diagnostics;
    using System.Xml.Serialization;
    using Ralsalia.Common.SerializedObjects;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class AlarmInfo
    {
        private AlarmId idField;
        private PvdId pvdIdField;
        private System.DateTime openTimeField;
        private System.Nullable<System.DateTime> closeTimeField;
        private bool obsoleteField;
        private int alarmTypeField;
        private string detailsField;
        private LongDescriptionCode descriptionField;
        private LongDescriptionCode closeReasonField;

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public AlarmId AlarmId
        {
            get { return idField; }
            set { idField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PvdId PvdId
        {
            get { return pvdIdField; }
            set { pvdIdField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.DateTime OpenTime
        {
            get { return openTimeField; }
            set { openTimeField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.Nullable<System.DateTime> CloseTime
        {
            get { return closeTimeField; }
            set { closeTimeField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool Obsolete
        {
            get { return obsoleteField; }
            set { obsoleteField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int AlarmType
        {
            get { return alarmTypeField; }
            set { alarmTypeField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Details
        {
            get { return detailsField; }
            set { detailsField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public LongDescriptionCode Description
        {
            get { return descriptionField; }
            set { descriptionField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public LongDescriptionCode CloseReason
        {
            get { return closeReasonField; }
            set { closeReasonField = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "[alarm-id={0},alarm-type={1},open-time={2},close-time={3},pvd-id={4},obsolete={5},alarm-details={6}",
                this.AlarmId,
                this.AlarmType,
                this.OpenTime,
                this.CloseTime,
                this.PvdId,
                this.Obsolete,
                this.Details);
        }
    }
}
