/*
 * Models entries on a timeline. An abstract base carries the start time, an optional end time and
 * a TimelineType. Seven concrete subclasses each add the fields of one kind of entry: audit event,
 * event, assignment, task, data transaction, alarm and snapshot. Every subclass is listed in both
 * KnownType and XmlInclude on the base, so a TimelineInfo-typed member or list can carry any of
 * them through DataContract or XML serialization and come back as its concrete type. The classes
 * are plain property bags with no checks, except that the task and alarm entries keep raw numeric
 * ids and wrap them into id objects in their getters.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// A new subclass needs both a KnownType and an XmlInclude entry here; a type missing from
    /// these lists cannot be serialized through a TimelineInfo reference.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(TimelineEventInfo))]
    [KnownType(typeof(TimelineAssignmentInfo))]
    [KnownType(typeof(TimelineTaskInfo))]
    [KnownType(typeof(TimelineDataTransactionInfo))]
    [KnownType(typeof(TimelineSnapshotInfo))]
    [KnownType(typeof(TimelineAlarmInfo))]
    [KnownType(typeof(TimelineAuditEventInfo))]
    [XmlInclude(typeof(TimelineEventInfo))]
    [XmlInclude(typeof(TimelineAssignmentInfo))]
    [XmlInclude(typeof(TimelineTaskInfo))]
    [XmlInclude(typeof(TimelineDataTransactionInfo))]
    [XmlInclude(typeof(TimelineSnapshotInfo))]
    [XmlInclude(typeof(TimelineAlarmInfo))]
    [XmlInclude(typeof(TimelineAuditEventInfo))]
    public abstract class TimelineInfo
    {
        private DateTime startTimeField;

        /// <summary>
        /// Nullable, so an entry may have a start but no end. StartTime has no such option and
        /// holds DateTime.MinValue until it is set.
        /// </summary>
        private DateTime? endTimeField;

        /// <summary>
        /// Stored separately from the concrete class, and nothing here keeps the two in agreement.
        /// </summary>
        private TimelineType type;

        /// <summary>
        /// Only the three base properties carry DataMember; no subclass property does.
        /// </summary>
        [DataMember]
        public DateTime StartTime
        {
            get
            {
                return this.startTimeField;
            }
            set
            {
                this.startTimeField = value;
            }
        }

        [DataMember]
        public TimelineType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        [DataMember]
        public DateTime? EndTime
        {
            get
            {
                return this.endTimeField;
            }
            set
            {
                this.endTimeField = value;
            }
        }
    }

    /// <summary>
    /// Audit entry: a long id, the AuditOperationCode of the audited operation and free-text
    /// details.
    /// </summary>
    [System.SerializableAttribute()]
    public class TimelineAuditEventInfo : TimelineInfo
    {
        private long id;

        private AuditOperationCode operation;

        private string details;

        public long Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public AuditOperationCode OperationCode
        {
            get
            {
                return this.operation;
            }
            set
            {
                this.operation = value;
            }
        }

        public string Details
        {
            get
            {
                return this.details;
            }
            set
            {
                this.details = value;
            }
        }
    }

    /// <summary>
    /// Event entry: an EventId, type and severity as signed bytes, short and long description codes
    /// and an int Counter.
    /// </summary>
    [Serializable]
    public class TimelineEventInfo : TimelineInfo
    {
        private EventId idField;

        private sbyte typeField;

        private sbyte severityField;

        private ShortDescriptionCode shortDescriptionField;

        private LongDescriptionCode longDescriptionField;

        private int counter;

        public EventId Id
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

        public sbyte EventType
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        public sbyte Severity
        {
            get
            {
                return this.severityField;
            }
            set
            {
                this.severityField = value;
            }
        }

        public ShortDescriptionCode ShortDescriptionCode
        {
            get
            {
                return this.shortDescriptionField;
            }
            set
            {
                this.shortDescriptionField = value;
            }
        }

        public LongDescriptionCode LongDescriptionCode
        {
            get
            {
                return this.longDescriptionField;
            }
            set
            {
                this.longDescriptionField = value;
            }
        }

        public int Counter
        {
            get
            {
                return this.counter;
            }
            set
            {
                this.counter = value;
            }
        }
    }

    /// <summary>
    /// Assignment entry with a TaskId. Status, Progress and AssignmentType are plain ints with no
    /// range checks here.
    /// </summary>
    [Serializable]
    public class TimelineAssignmentInfo : TimelineInfo
    {
        private long id;

        private TaskId taskIdField;

        private int statusField;

        private int progressField;

        private string name;

        private int type;

        public long Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public TaskId TaskId
        {
            get
            {
                return this.taskIdField;
            }
            set
            {
                this.taskIdField = value;
            }
        }

        public int Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        public int Progress
        {
            get
            {
                return this.progressField;
            }
            set
            {
                this.progressField = value;
            }
        }

        public int AssignmentType
        {
            get
            {
                return type;
            }
            set
            {
                this.type = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }
    }

    [Serializable]
    public class TimelineTaskInfo : TimelineInfo
    {
        /// <summary>
        /// The task id is stored as a bare int and is wrapped into a TaskId only by the property.
        /// </summary>
        private int id;
        private TaskName name;
        private string status;
        private TaskStatusCode statusCode;
        private int progress;

        public virtual TaskId TaskId
        {
            // Each get builds a new TaskId, so two reads give separate objects. The setter reads
            // value.Id and so needs a non-null TaskId.
            get { return new TaskId(this.id); }
            set { this.id = value.Id; }
        }

        public virtual TaskName Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string Status
        {
            get { return status; }
            set { status = value; }
        }

        public virtual TaskStatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }

        public virtual int Progress
        {
            get { return progress; }
            set { progress = value; }
        }
    }

    /// <summary>
    /// Data transaction entry: the ImageVersion involved, a ServerError status, the
    /// TransactionType, file count and sizes as longs, and an int progress.
    /// </summary>
    [Serializable]
    public class TimelineDataTransactionInfo : TimelineInfo
    {
        private long id;

        private ImageVersion machineVersion;

        private Ralsalia.Common.ServerError status;

        private int progress;

        private TransactionType transactionType;

        private long totalFileCount;

        private long totalDataSize;

        private long actualTransferSize;

        public long TransactionId
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public ImageVersion MachineVersion
        {
            get
            {
                return this.machineVersion;
            }
            set
            {
                this.machineVersion = value;
            }
        }

        public Ralsalia.Common.ServerError Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        public TransactionType TransactionType
        {
            get
            {
                return this.transactionType;
            }
            set
            {
                this.transactionType = value;
            }
        }

        public long TotalFileCount
        {
            get
            {
                return this.totalFileCount;
            }
            set
            {
                this.totalFileCount = value;
            }
        }

        public long TotalDataSize
        {
            get
            {
                return this.totalDataSize;
            }
            set
            {
                this.totalDataSize = value;
            }
        }

        public long ActualTransferSize
        {
            get
            {
                return this.actualTransferSize;
            }
            set
            {
                this.actualTransferSize = value;
            }
        }

        public int Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.progress = value;
            }
        }
    }

    /// <summary>
    /// Alarm entry: raw alarm and pvd ids, an int alarm type, an obsolete flag, details text, and
    /// description and close-reason codes.
    /// </summary>
    [Serializable]
    public class TimelineAlarmInfo : TimelineInfo
    {
        /// <summary>
        /// Backs both ID and AlarmId, where 0 stands for no alarm id.
        /// </summary>
        private long id;
        private long pvdId;
        private int alarmType;
        private bool obsolete;
        private String details;
        private Ralsalia.Common.SerializedObjects.LongDescriptionCode description;
        private LongDescriptionCode closeReason;

        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual AlarmId AlarmId
        {
            // Id 0 reads as a null AlarmId, and a null AlarmId is stored as 0, so setting ID to 0
            // clears AlarmId; ID 42 makes the getter return new AlarmId(42).
            get { return id == 0 ? null : new AlarmId(id); }
            set { id = (value == null) ? 0 : value.Id; }
        }

        public virtual PvdId PvdId
        {
            // Unlike AlarmId, this has no zero case: an unset pvdId still yields new PvdId(0), and
            // the setter needs a non-null value.
            get { return new PvdId(pvdId); }
            set { pvdId = value.Id; }
        }

        public virtual int AlarmType
        {
            get { return alarmType; }
            set { alarmType = value; }
        }

        public virtual bool Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        public virtual String Details
        {
            get { return details; }
            set { details = value; }
        }

        public virtual LongDescriptionCode Description
        {
            get { return description; }
            set { description = value; }
        }

        public virtual LongDescriptionCode CloseReason
        {
            get { return closeReason; }
            set { closeReason = value; }
        }
    }

    /// <summary>
    /// Snapshot entry: only an ImageVersion on top of the base timeline fields.
    /// </summary>
    [Serializable]
    public class TimelineSnapshotInfo : TimelineInfo
    {
        private ImageVersion machineVersion;

        public ImageVersion MachineVersion
        {
            get
            {
                return machineVersion;
            }
            set
            {
                this.machineVersion = value;
            }
        }
    }
}
