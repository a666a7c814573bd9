/*
 * Extends a task with the collection of base image extensions tied to it. Each extension is
 * described by its task, base image id, version numbers, status flag and name.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// Task used as base image info.
	/// </summary>
	public class TaskBaseImageInfo : Task
	{
		/// <summary>
		/// Not initialised here, so BiExtensions is null until something assigns it.
		/// </summary>
		private ICollection<TaskBiExtension> biExtensions;

		public virtual ICollection<TaskBiExtension> BiExtensions
		{
			get { return biExtensions; }
			set { biExtensions = value; }
		}
	}

    /// <summary>
    /// An extension to the base image info.
    /// </summary>
    public class TaskBiExtension
    {
        private int id;
        private int taskid;
        private int biid;
        private int majorversion;
        private int minorversion;
        private bool status;
        private string name;

        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual TaskId TaskId
        {
            // As in Task, the task id is kept as an int and wrapped in a new TaskId on each read.
            get { return new TaskId(taskid); }
            set { taskid = value.Id; }
        }
        
        public virtual int BIID
        {
            get { return biid; }
            set { biid = value; }
        }

        public virtual int MajorVersion
        {
            get { return majorversion; }
            set { majorversion = value; }
        }
        
        public virtual int MinorVersion
        {
            get { return minorversion; }
            set { minorversion = value; }
        }
        
        public virtual bool Status
        {
            get { return status; }
            set { status = value; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public override string ToString()
        {
            // Prints raw fields and leaves out Id and both version numbers; the bool status
            // appears as True or False inside quotes.
            return string.Format("[TaskId={0}, Biid={1}, Name={2}, Status='{3}']", taskid, biid, name, status);
        }
    }
}
