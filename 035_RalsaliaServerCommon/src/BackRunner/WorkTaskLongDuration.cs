using System;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// A work task that lives in the work queue: it runs a slice of its work at a time, is saved
    /// back to the queue between runs (Serialize), and is built again from the saved text for the
    /// next run.
    /// </summary>
    public abstract class WorkTaskLongDuration
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WorkTaskLongDuration));

        /// <summary>
        /// The id of the task's work queue entry, set by the work queue before each run.
        /// </summary>
        public long WorkQueueId { get; set; }

        /// <summary>
        /// The administrator-visible task this work belongs to, if any; stored with the queue
        /// entry when the task is enqueued.
        /// </summary>
        public TaskId TaskID { get; set; }

        /// <summary>
        /// The queue type under which this class is stored, from its SerializableWorkTask
        /// attribute.
        /// </summary>
        public WorkTasks WorkTaskType
        {
            get
            {
                var attribute = (SerializableWorkTaskAttribute) GetType().GetCustomAttribute(typeof(SerializableWorkTaskAttribute), false);
                if (attribute == null)
                {
                    throw new InvalidOperationException(GetType().Name + " has no SerializableWorkTask attribute");
                }
                return attribute.WorkTask;
            }
        }

        public abstract string Serialize();

        /// <summary>
        /// Runs the task until it finishes, yields or is asked to stop.
        /// </summary>
        public abstract TaskExecutionResult RunTask(IQueueStatus queueStatus);

        /// <summary>
        /// Called when the administrator cancels the task; the task leaves the queue afterwards.
        /// </summary>
        public virtual void CancelTask()
        {
            logger.InfoFormat("Task {0} (queue entry {1}) canceled", GetType().Name, WorkQueueId);
        }

        public void LogYield()
        {
            logger.DebugFormat("Task {0} (queue entry {1}) yielded", GetType().Name, WorkQueueId);
        }

        public void LogError(Exception e)
        {
            logger.Error(string.Format("Task {0} (queue entry {1}) failed", GetType().Name, WorkQueueId), e);
        }
    }
}
