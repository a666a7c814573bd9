/*
 * Keeps every report value in a private field behind a virtual property that stores and returns it
 * unchanged. No member validates or derives anything, so consistency between related values, such
 * as StartDate against EndDate or DurationNumber against DurationType, is left to callers.
 * Alongside the attributes and nullable date elements, the three properties IntervalUnit, Interval
 * and IntervalByDays carry no XML mapping attribute, yet XmlSerializer still writes them as child
 * elements named after each property.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Definition of a stored report and its schedule, exchanged as XML attributes, with nullable dates as child elements. It has no
    /// equality override, so comparisons are by reference.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class WebReportContainer
    {
        private long id;
        private ReportType type;
        private string name;
        /// <summary>
        /// The nullable dates stay null until set, and a null date is kept distinct from
        /// DateTime.MinValue. XmlSerializer does not accept Nullable&lt;T&gt; as an attribute,
        /// which is why each of these dates is mapped as an element.
        /// </summary>
        private DateTime? created;
        /// <summary>
        /// A raw int with no enum conversion, so any number is accepted and written out as is.
        /// </summary>
        private int status;
        private string createdBy;
        private string details;
        private ReportScope scope;
        private DateTime? lastModified;
        private ReportDuration durationType;
        private DateTime? startDate;
        private DateTime? endDate;
        private int durationNumber;
        /// <summary>
        /// interval with intervalUnit and schedulerInterval with schedulerUnit are two separate
        /// pairs of the same types; no member keeps them in step with each other.
        /// </summary>
        private int interval;
        private ReportScheduleUnit intervalUnit;
        private ReportRunType runType;
        private ReportScheduleUnit schedulerUnit; 
        private int schedulerInterval;
        /// <summary>
        /// Backs the Collection property, so the XML attribute is named Collection, not
        /// collectionId.
        /// </summary>
        private int collectionId;
        private string notifyList;
        /// <summary>
        /// Independent of interval and intervalUnit; nothing here computes one from the other.
        /// </summary>
        private int intervalByDays;
        private DateTime? scheduleStartTime;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual System.Int64 ID
        {
            get { return this.id; }
            set { this.id = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual ReportType Type
        {
            // Enum attributes such as Type, Scope, DurationType, RunType and SchedulerUnit are
            // written by member name, so renaming an enum member changes the XML, and
            // XmlSerializer throws when reading a name that no longer exists.
            get { return this.type; }
            set { this.type = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? Created
        {
            get { return this.created; }
            set { this.created = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int Status
        {
            get { return this.status; }
            set { this.status = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string CreatedBy
        {
            get { return this.createdBy; }
            set { this.createdBy = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Details
        {
            get { return this.details; }
            set { this.details = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual ReportScope Scope
        {
            get { return this.scope; }
            set { this.scope = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? LastModified
        {
            get { return this.lastModified; }
            set { this.lastModified = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual ReportDuration DurationType
        {
            get { return this.durationType; }
            set { this.durationType = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? StartDate
        {
            // StartDate and EndDate are not compared with each other, so an EndDate earlier than
            // StartDate is stored as given.
            get { return this.startDate; }
            set { this.startDate = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? EndDate
        {
            get { return this.endDate; }
            set { this.endDate = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int DurationNumber
        {
            // Stored apart from DurationType; no member here combines the two into a length of
            // time.
            get { return this.durationNumber; }
            set { this.durationNumber = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual ReportRunType RunType
        {
            get { return this.runType; }
            set { this.runType = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual ReportScheduleUnit SchedulerUnit
        {
            get { return this.schedulerUnit; }
            set { this.schedulerUnit = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int SchedulerInterval
        {
            get { return this.schedulerInterval; }
            set { this.schedulerInterval = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int Collection
        {
            get { return this.collectionId; }
            set { this.collectionId = value; }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string NotifyList
        {
            // Held as one string with no parsing or validation in this class.
            get { return this.notifyList; }
            set { this.notifyList = value; }
        }

        /// <summary>
        /// Has no XML mapping attribute, so it is serialized as a child element named IntervalUnit
        /// rather than as an attribute; Interval and IntervalByDays behave the same way.
        /// </summary>
        public virtual ReportScheduleUnit IntervalUnit
        {
            get { return intervalUnit; }
            set { intervalUnit = value; }
        }

        public virtual int Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        public virtual int IntervalByDays
        {
            get { return intervalByDays; }
            set { intervalByDays = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? ScheduleStartTime
        {
            // Nullable, and therefore an element for the same reason as the other nullable dates.
            get { return scheduleStartTime; }
            set { scheduleStartTime = value; }
        }
    }
}
