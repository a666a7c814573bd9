using System;
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Contact between a PVD and an assignment
    /// </summary>
    public class Assignment
    {
        private long id;
        private long pvdId;
        private BaseImage baseImage;
        private Pvd pvd;
        private Container container;
        private Task task;
        private int type;
        private int status;
        private DateTime? endTime;
        private bool obsolete;
        private ICollection<Collection> collections;

        /// <summary>
        /// Indicate what is the ID of the related PVD.
        /// We use it as we do not always fetch the related PVD Object from DB.
        /// </summary>
        public virtual long PvdId
        {
            get { return this.pvdId; }
            set { this.pvdId = value; }
        }

        /// <summary>
        /// List of Collections assigned to the PVD 
        /// </summary>
        public virtual ICollection<Collection> Collections
        {
            get { return this.collections; }
            set { this.collections = value; }
        }

        public virtual bool Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual BaseImage BaseImage
        {
            get { return baseImage; }
            set { baseImage = value; }
        }

        public virtual Pvd Pvd
        {
            get { return pvd; }
            set { pvd = value; }
        }

        public virtual Container Container
        {
            get { return container; }
            set { container = value; }
        }

        public virtual Task Task
        {
            get { return task; }
            set { task = value; }
        }

        /// <summary>
        /// Raw int holding AssignmentStatus values. There is no range check, so a value with no
        /// name is stored as given.
        /// </summary>
        public virtual int Status
        {
            get { return status; }
            set { status = value; }
        }

        public virtual DateTime? EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public virtual int Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Shares the type field with Type. The setter writes the field directly, so an override of
        /// the virtual Type setter is not called. The cast is unchecked in both directions.
        /// </summary>
        public AssignmentType AssignmentType
        {
            get { return (AssignmentType) Type; }
            set { type = (int) value; }
        }

        /// <returns>True if this is a final status, false otherwise.</returns>
        public bool IsFinalStatus
        {
            // Only Done, Rejected, Cancelled and Blocked count as final. Any other value, including
            // one with no AssignmentStatus name, returns false. Reads the field, not the virtual
            // Status.
            get
            {
                return status == (int)AssignmentStatus.Done
                       || status == (int)AssignmentStatus.Rejected
                       || status == (int)AssignmentStatus.Cancelled
                       || status == (int)AssignmentStatus.Blocked;
            }
        }
    }
}
