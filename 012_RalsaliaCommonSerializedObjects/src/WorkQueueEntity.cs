/*
 * Represents one queued work item with its schedule, owner, executing flag, failure streak and the
 * Pvd objects loaded for it. The enum-typed properties are stored in narrower integer fields and
 * converted by a cast on every get and set. The Pvd collection starts as an empty HashSet, so Pvds
 * is non-null on a new instance until a caller assigns something else.
 */
using System;
using System.Collections.Generic;
namespace Ralsalia.Common.SerializedObjects
{
    public class WorkQueueEntity
    {
        public WorkQueueEntity()
        {
            // As a HashSet, the collection drops any Pvd that Pvd's own Equals treats as already
            // present.
            pvds = new HashSet<Pvd>();
        }

        public virtual ICollection<Pvd> Pvds
        {
            get { return pvds; }
            set { pvds = value; }
        }

        private long id;
        private short type;
        private string task;
        /// <summary>
        /// The setter's cast to byte keeps only the low eight bits in an unchecked context, so a
        /// TaskDispatcherType value of 300 would be stored and read back as 44; values must fit in
        /// 0 to 255. Likewise, type and immediateAction must fit in a short.
        /// </summary>
        private byte dispatcher;
        private Nullable<int> owner;
        private DateTime dueDate;
        private bool executing;
        private short immediateAction;
        private Nullable<int> taskId;
        private ICollection<Pvd> pvds; // Pvd which are loaded for this task.
        private DateTime? firstFailureInSequence;
        private int failuresInSequence;

        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual WorkTasks Type
        {
            get { return (WorkTasks)type; }
            set { type = (short)value; }
        }

        public virtual string Task
        {
            get { return task; }
            set { task = value; }
        }

        public virtual TaskDispatcherType Dispatcher
        {
            get { return (TaskDispatcherType)dispatcher; }
            set { dispatcher = (byte)value; }
        }

        public virtual Nullable<int> Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        public virtual DateTime DueDate
        {
            get { return dueDate; }
            set { dueDate = value; }
        }

        public virtual bool Executing
        {
            get { return executing; }
            set { executing = value; }
        }

        public virtual WorkQueueEntityAction ImmediateAction
        {
            get { return (WorkQueueEntityAction) immediateAction; }
            set { immediateAction = (short)value; }
        }

        public virtual Nullable<int> TaskId
        {
            get { return taskId; }
            set { taskId = value; }
        }

        public virtual DateTime? FirstFailureInSequence
        {
            get { return firstFailureInSequence; }
            set { firstFailureInSequence = value; }
        }

        public virtual int FailuresInSequence
        {
            get { return failuresInSequence; }
            set { failuresInSequence = value; }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}), scheduled at: {2}", ID, Type, DueDate); 
        }
    }
}
