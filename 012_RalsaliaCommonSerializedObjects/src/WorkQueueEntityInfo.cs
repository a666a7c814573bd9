/*
 * Carries a work queue item for XML exchange. It has the same identity, type, task, dispatcher,
 * owner, due date, executing flag and failure streak as WorkQueueEntity, but holds the enums
 * directly rather than in narrowed integer fields and reduces the loaded items to a list of PvdId
 * values. It has no ImmediateAction or TaskId member and no equality override. Most values are
 * attributes; the nullable Owner and FirstFailureInSequence and the PvdId list are child elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class WorkQueueEntityInfo
    {
        private long id;
        private WorkTasks type;
        private string task;
        private TaskDispatcherType dispatcher;
        private Nullable<int> owner;
        private DateTime dueDate;
        private bool executing;
        /// <summary>
        /// Not initialized in this class, so it is null on a new instance until PvdId is assigned.
        /// </summary>
        private List<PvdId> pvdId;
        private DateTime? firstFailureInSequence;
        private int failuresInSequence;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual long ID
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// XmlSerializer accepts only simple types as attributes and no interface types, so the ids
        /// are a concrete list written as repeated elements.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual List<PvdId> PvdId
        {
            get { return this.pvdId; }
            set { this.pvdId = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual WorkTasks Type
        {
            // Enum attributes carry the member name, so the Type and Dispatcher text must match a
            // defined member when read back.
            get { return this.type; }
            set { this.type = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Task
        {
            get { return this.task; }
            set { this.task = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual TaskDispatcherType Dispatcher
        {
            get { return this.dispatcher; }
            set { this.dispatcher = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual Nullable<int> Owner
        {
            // Nullable, which XmlSerializer cannot write as an attribute, hence an element; a null
            // owner is kept distinct from owner 0.
            get { return this.owner; }
            set { this.owner = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual DateTime DueDate
        {
            // Written in XML date-time format, where the value's Kind decides whether a UTC
            // marker, a local offset or no zone appears.
            get { return this.dueDate; }
            set { this.dueDate = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool Executing
        {
            get { return this.executing; }
            set { this.executing = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? FirstFailureInSequence
        {
            get { return firstFailureInSequence; }
            set { firstFailureInSequence = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int FailuresInSequence
        {
            get { return failuresInSequence; }
            set { failuresInSequence = value; }
        }

        public override string ToString()
        {
            // Shows only the first PvdId, taken with FirstOrDefault, and leaves out Dispatcher and
            // both failure fields.
            return string.Format("id = {0}, type={1}, task={2}, owner={3}, executing={4}, pvd={5}, dueDate={6}", id, type, task, owner, executing, pvdId.FirstOrDefault(), dueDate); 
        }
    }
}
