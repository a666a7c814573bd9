using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// The persistent queue of work tasks that one dispatcher serves.
    /// </summary>
    public interface IWorkQueue
    {
        void Add(WorkQueueEntity entity, IEnumerable<PvdId> pvdIds);

        /// <summary>
        /// Claims and returns the next entry that is due, or null when none is.
        /// </summary>
        WorkQueueEntity Head();

        void Remove(long id);

        void Update(long id, bool executing);

        void Update(long id, String serializedTask, DateTime dueDate, bool executing, WorkQueueEntityAction immediateAction, DateTime? firstFailureInSequence, int failuresInSequence);

        IServerStorageAdapter ServerStorageAdapter { get; }

        TaskDispatcherType Dispatcher { get; }
    }
}
