/*
 * Describes a task in a form the XmlSerializer can read and write: a root element with no
 * namespace whose children are unqualified elements, one for each read/write property. Identity is
 * the task id alone, so Equals and GetHashCode look only at it, and two snapshots of the same task
 * with different progress compare equal. Unlike Task, name and status code are held directly as
 * enums. Complete has no setter, so it is left out of the XML.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// A task belonging to a task session.
    /// </summary>
    [Serializable]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class TaskInfo
    {
        private int id;
        private TaskName name;
        private string status;
        private TaskStatusCode statusCode;
        private string username;
        private string entity;
        private int progress;
        private int total;
        private long percentage;
        private DateTime startTime;
        private DateTime? endTime;

        /// <summary>
        /// Called only from Equals(object), which has already checked the exact type.
        /// </summary>
        private bool Equals(TaskInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.id == id;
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
            // Exact type check: a subclass instance with the same id is still unequal.
            if (obj.GetType() != typeof (TaskInfo))
            {
                return false;
            }
            return Equals((TaskInfo)obj);
        }

        public override int GetHashCode()
        {
            // The id itself is the hash, matching the id-only equality. Because TaskId has a
            // setter, changing it after the object is stored in a hash set or dictionary leaves
            // the entry under the old hash.
            return id;
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual TaskId TaskId
        {
            // Serialized as a TaskId element; the setter keeps only its Id, so XML deserialization
            // fills id through this path.
            get { return new TaskId(id); }
            set { id = value.Id; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual TaskName Name
        {
            get { return name; }
            set { name = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String Status
        {
            get { return status; }
            set { status = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual TaskStatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String User
        {
            get { return username; }
            set { username = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String Entity
        {
            get { return entity; }
            set { entity = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual int Progress
        {
            get { return progress; }
            set { progress = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual int Total
        {
            get { return total; }
            set { total = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual long Percentage
        {
            get { return percentage; }
            set { percentage = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual DateTime EndTime
        {
            // A missing end time reads as DateTime.MinValue and is written to XML that way, so
            // after a round trip the field holds MinValue rather than null.
            get { return endTime ?? DateTime.MinValue; }
            set { endTime = value; }
        }

        public virtual bool Complete
        {
            get { return percentage == 100; }
        }

        public override string ToString()
        {
            // Prints the same fields as Task.ToString, but with status placed before status code.
            return String.Format("[id={0}, name={1}, status={2}, status-code={3}, progress={4}%]", id, Name, Status, StatusCode, Percentage);
        }
    }
}
