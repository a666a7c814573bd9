/*
 * Collects ref count tasks in a queue instead of running them at once, and later runs them all on
 * their own threads. EnqueueRefCountTask only queues; RunTaskQueue starts every queued task, then
 * waits for each in order while printing a countdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Stat;

using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.DataStructures;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;

using Ralsalia.Server.Tools.Common;

using Out = System.Console;

namespace Ralsalia.Server.Tools.Sis
{
    class SyncSisTransLogEnvironment : NonClusteredServerCommonEnvironment
    {
        /// <summary>
        /// Queue is not synchronized, so tasks should be enqueued from one thread and not while
        /// RunTaskQueue is running.
        /// </summary>
        private readonly Queue<Action> actions = new Queue<Action>();

        public override void EnqueueRefCountTask(Action task)
        {
            actions.Enqueue(task);
        }

        public void RunTaskQueue()
        {
            // The thread count is fixed from the queue size at entry, so only the tasks queued by
            // then are run.
            var threads = new Thread[actions.Count];
            for (int i = 0; i < threads.Length; ++i)
            {
                Action action = actions.Dequeue();
                // Background threads do not keep the process alive if it exits before the joins
                // finish.
                threads[i] = new Thread(action.Invoke)
                {
                    IsBackground = true
                };
                threads[i].Start();
            }
            // Joins run in start order, so the countdown shows how many joins are left, not how
            // many tasks are still running.
            for (int i = 0; i < threads.Length; ++i)
            {
                Out.Write("\rRunning TaskQueue action ({0} actions left)...        ", threads.Length - i);
                threads[i].Join();
            }
            Out.WriteLine("");
        }
    }
}
