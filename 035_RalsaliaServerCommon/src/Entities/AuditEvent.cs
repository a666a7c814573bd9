using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// One audited administrative operation: who did it, when, what, and the objects it touched.
    /// The object ids are optional; only those that apply are set.
    /// </summary>
    public class AuditEvent
    {
        private long id;
        private long? containerId;
        private int? baseImageId;
        private long? cvdId;
        private int? policyId;
        private int? biRulesId;
        private int? taskId;
        private DateTime time;
        private string username;
        private AuditOperationCode operation;
        private string details;

        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual long? ContainerId
        {
            get { return containerId; }
            set { containerId = value; }
        }

        public virtual int? BaseImageId
        {
            get { return baseImageId; }
            set { baseImageId = value; }
        }

        public virtual long? CvdId
        {
            get { return cvdId; }
            set { cvdId = value; }
        }

        public virtual int? PolicyId
        {
            get { return policyId; }
            set { policyId = value; }
        }

        public virtual int? BiRulesId
        {
            get { return biRulesId; }
            set { biRulesId = value; }
        }

        public virtual int? TaskId
        {
            get { return taskId; }
            set { taskId = value; }
        }

        public virtual DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        public virtual string Username
        {
            get { return username; }
            set { username = value; }
        }

        public virtual AuditOperationCode Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        public virtual string Details
        {
            get { return details; }
            set { details = value; }
        }

        public override string ToString()
        {
            return string.Format("[audit-id={0},time={1},user={2},operation={3},details={4}]", id, time, username,
                                 operation, details);
        }
    }
}
