/*
 * Implements the work queue on top of the database: each method opens one Storage.RunUpdate
 * session and makes a single CommonStorageOperations call inside it. Fetches and updates are
 * scoped by the dispatcher type given at construction and by this server's id, which is read from
 * the common environment on each call.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// The actual implementation of a database-based work queue.
    /// </summary>
    public class WorkQueue : IWorkQueue
    {
        #region Fields

        private readonly IServerCommonEnvironment serverCommonEnvironment = null;
        private readonly IServerStorageAdapter serverStorageAdapter = null;        
        private readonly TaskDispatcherType dispatcher;        
        #endregion

        #region Properties
        private IStorage Storage
        {
            get { return serverCommonEnvironment.Storage; }
        }

        private ICommonStorageOperations CommonStorageOperations
        {
            get { return serverCommonEnvironment.CommonStorageOperations; }
        }

        /// <summary>
        /// Read on every access, so Head and both Update overloads use the environment's current
        /// server id.
        /// </summary>
        private int OwnerServerId
        {
            get { return serverCommonEnvironment.ServerId; }
        }
        #endregion
        
        #region C'tors
        public WorkQueue(IServerCommonEnvironment serverCommonEnvironment, IServerStorageAdapter serverStorageAdapter, TaskDispatcherType dispatcher)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.serverStorageAdapter = serverStorageAdapter;
            this.dispatcher = dispatcher;
        }

        #endregion

        #region IWorkQueue implementation
        
        /// <summary>
        /// Enqueues the entity together with its PVD ids in a single session, using RunUpdate's
        /// default retry count.
        /// </summary>
        public void Add(WorkQueueEntity entity, IEnumerable<PvdId> pvdIds)
        {
            Storage.RunUpdate(session => CommonStorageOperations.EnqueueWorkTask(session, entity, pvdIds));
        }

        public WorkQueueEntity Head()
        {            
            // Fetches the next task for this dispatcher and server with the session at
            // Serializable isolation, the strictest standard level; Add, Remove and Update do not
            // pass an isolation level.
            return Storage.RunUpdate(session => CommonStorageOperations.GetWorkTask(session, dispatcher, OwnerServerId), System.Data.IsolationLevel.Serializable);
        }
        
        public void Remove(long id)
        {
            // Remove and both Update overloads pass 5 retries; Add and Head use the default.
            Storage.RunUpdate(session => { CommonStorageOperations.RemoveWorkTask(session, id); return; }, retries: 5);
        }

        /// <summary>
        /// Changes only the executing flag and records this server as the owner.
        /// </summary>
        public void Update(long id, bool executing)
        {
            Storage.RunUpdate(session => { CommonStorageOperations.UpdateWorkTaskState(session, id, executing, OwnerServerId); return; }, retries: 5);
        }

        /// <summary>
        /// Rewrites the stored task in one call: its serialized text, due date, executing flag,
        /// owner, an immediate action and the failure-streak fields.
        /// </summary>
        public void Update(long id, String serializedTask, DateTime dueDate, bool executing, WorkQueueEntityAction immediateAction, DateTime? firstFailureInSequence, int failuresInSequence)
        {
            Storage.RunUpdate(session => { CommonStorageOperations.UpdateWorkTask(session, id, serializedTask, dueDate, executing, OwnerServerId, immediateAction, firstFailureInSequence, failuresInSequence); return; }, retries: 5);
        }

        #endregion

        public IServerStorageAdapter ServerStorageAdapter
        {
            get { return serverStorageAdapter; }
        }

        public TaskDispatcherType Dispatcher
        {
            get { return dispatcher; }
        }
    }
}
