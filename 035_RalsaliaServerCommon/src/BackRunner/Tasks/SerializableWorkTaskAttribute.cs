using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// Names the work queue type a work task class is stored as. The work queue builds the class
    /// back from a queue entry of that type through its (ITaskEnvironment, string) constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SerializableWorkTaskAttribute : Attribute
    {
        public SerializableWorkTaskAttribute(WorkTasks workTask)
        {
            WorkTask = workTask;
        }

        public WorkTasks WorkTask { get; private set; }
    }
}
