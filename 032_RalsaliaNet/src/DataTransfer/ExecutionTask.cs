/*
 * Base for the queued tasks: it holds the id, name, weight and timestamps that the controller and
 * the statistics rely on. Subclasses set Weight and supply the three statistics hooks.
 */
using System;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Stat;

namespace Ralsalia.Net.DataTransfer
{
    public abstract class ExecutionTask : IExecutionTask, IStatManagerUpdater
    {
        protected static StatManager<CounterNames> statManager =
            StatManager<CounterNames>.Instance;

        protected ExecutionTask(int id, string name)
        {
            Id = id;
            Name = name;
            // CreationTime is set once at construction. The enqueue and start times are set
            // separately by the subclass hooks.
            CreationTime = DateTime.UtcNow;
        }

        public int Id { get; protected set; }

        public int Weight { get; protected set; }

        public string Name { get; protected set; }

        public DateTime CreationTime { get; protected set; }

        public DateTime StartExecutionTime { get; set; }

        public DateTime EnqueueTime { get; set; }

        public abstract void UpdateTaskExecutionCompleted(bool isHeavy);

        public abstract void UpdateTaskExecutionStart(bool isHeavy);

        public abstract void UpdateEnqueueTask(bool isHeavy);

        /// <summary>
        /// Elapsed UTC time in whole milliseconds, rounded to the nearest value, with ties going to
        /// even. For example, 12.5 ms gives 12 and 13.5 ms gives 14.
        /// </summary>
        protected long GetDuration(DateTime starTime)
        {
            return Convert.ToInt64((DateTime.UtcNow - starTime).TotalMilliseconds);
        }
    }
}
