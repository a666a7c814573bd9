using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// Handle concurrent streams of tasks, that are being applied to greater streams. This class is thread-safe
    /// 
    /// Greater stream can be any object that is used to classify a bulk of operations (type TId)
    /// A task is an object that represents a single task, that can be processed independently (type TTask)
    /// 
    /// </summary>
    /// <typeparam name="TTask">item type</typeparam>
    /// <typeparam name="TId">identifier of greater stream type</typeparam>
    public class ExecutionQueue<TTask, TId> : IExecutionQueue<TTask, TId> where TTask : IStatManagerUpdater
    {
        private enum RunningStreamPriority { High = 0, Low };
        private enum RunningStreamType { Heavy = 0, NonHeavy };
        private enum RunningStreamActiveType { Active = 0, NonActive };

        private class PendingElement
        {
            public readonly TTask element;
            public readonly int weight;
            public readonly bool isHeavyTask;

            public PendingElement(TTask element, int weight, bool isHeavyTask)
            {
                this.element = element;
                this.weight = weight;
                this.isHeavyTask = isHeavyTask;
            }
        }

        private const int NumStreamPriorities = 2;
        private const int NumStreamTypes = 2;
        private const int NumActivityTypes = 2;

        private OnQueueFreed<TTask> pendingEnqueueCallback;
        private TTask pendingEnqueueTask;
        private readonly Queue<OnDeque<TTask>> pendingDequeueCallbacks;
        private bool running;
        private bool closed;
        private bool droppingTasks;
        private bool flushBlocked;
        private readonly IList<OnFlushCompleted> flushCompletedCallbacks;
        private readonly IList<OnAbortCompleted> abortCompletedCallbacks;
        private readonly Dictionary<TId, Queue<PendingElement>> activeQueues;
        private readonly HashSet<TId>[,,] nonRunningStreams;
        private readonly HashSet<TId> highPriorityStreams;

        private int activeHeavyTasks;
        private readonly int maxHeavyTasks;
        private readonly IQueueGlobalPoolManager queueSpaceMgr;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExecutionQueue<TTask, TId>).Namespace + ".ExecutionQueue");
        private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;
        private readonly object contextId;

        /// <param name="queueSpaceMgr">memory manager that each queue need to work with. Only through its space the queue can work 
        /// (i.e. the sum of all queues should be at most the total amount of the memory)</param>
        /// <param name="maxHeavyTasks">max number of heavy tasks that this queue can process concurrently</param>
        public ExecutionQueue(IQueueGlobalPoolManager queueSpaceMgr, int maxHeavyTasks)
        {
            contextId = Logger.Logger.GetContext() ?? "null";
            this.maxHeavyTasks = maxHeavyTasks;
            activeHeavyTasks = 0;

            pendingEnqueueCallback = null;
            pendingDequeueCallbacks = new Queue<OnDeque<TTask>>();

            flushCompletedCallbacks = new List<OnFlushCompleted>();
            abortCompletedCallbacks = new List<OnAbortCompleted>();
            nonRunningStreams = new HashSet<TId>[NumStreamPriorities, NumStreamTypes, NumActivityTypes];
            for (int priority = 0; priority < NumStreamPriorities; priority++)
            {
                for (int type = 0; type < NumStreamTypes; type++)
                {
                    for (int runningActivity = 0; runningActivity < NumActivityTypes; runningActivity++)
                    {
                        nonRunningStreams[priority, type, runningActivity] = new HashSet<TId>();
                    }
                }
            }
            highPriorityStreams = new HashSet<TId>();
            activeQueues = new Dictionary<TId, Queue<PendingElement>>();
            this.queueSpaceMgr = queueSpaceMgr;
            running = true;
            closed = false;
            droppingTasks = false;
            flushBlocked = false;
        }

        #region API methods

        /// <summary>
        /// Enqueue the given operation to the queue matching the operation stream id.
        /// </summary>
        /// <param name="item">An operation</param>
        /// <param name="streamId">identification of a stream</param>
        /// <param name="requiredSize">required memory</param>
        /// <param name="isHeavyOperation">is operation heavy</param>
        /// <param name="spaceAvailableCallback">a callback that should be invoked once there is available space for this task to be enqueued</param>
        /// <returns>Completed if successfully enqueued, Rejected if queue was closed, Pending if there is not available space for it yet</returns>
        /// <exception cref="InvalidOperationException">in case there is already a pending-a-space enqueue operation</exception>
        public ExecutionQueueStatus Enqueue(TId streamId, TTask item, int requiredSize, OnQueueFreed<TTask> spaceAvailableCallback, bool isHeavyOperation)
        {
            logger.VerboseFormat("Enqueue: stream={0}, task={1}, size={2}, heavy={3}", streamId, item, requiredSize, isHeavyOperation);

            lock (this)
            {
                if (closed)
                {
                    logger.TraceFormat("Enqueue operation was ignored since queue is closed");
                    return ExecutionQueueStatus.Rejected;
                }

                // See whether we can already take from the pool without blocking (callback may or may not be invoked)
                if (!queueSpaceMgr.GetDataFromPool(this, requiredSize, 
                    x => SpaceAvailableInQueue(requiredSize, item, streamId, isHeavyOperation)))
                {
                    // Only one enqueue may wait for space at a time; a second waiting caller
                    // throws instead of overwriting the first callback.
                    if (pendingEnqueueCallback != null)
                    {
                        throw new InvalidOperationException("Trying to enqueue while there is already a pending operation");
                    }

                    statManager.Increment(CounterNames.BackpressurePendingEnqueueOps);

                    // The caller's callback is fired by FlushWaitingEnqueue once space arrives or
                    // the queue aborts, passing back the same task.
                    pendingEnqueueCallback = spaceAvailableCallback;
                    pendingEnqueueTask = item;

                    return ExecutionQueueStatus.Pending;
                }

                statManager.Increment(CounterNames.BackpressureEntriesInQueue);
                statManager.Increment(CounterNames.BackpressureEnqueues);
                if (isHeavyOperation)
                {
                    statManager.Increment(CounterNames.BackpressureHeavyEntriesInQueue);
                }

                TrackTask(requiredSize, item, streamId, isHeavyOperation);
            }

            return ExecutionQueueStatus.Completed;
        }

        private void TrackTask(int requiredSize, TTask item, TId streamId, bool isHeavy)
        {
            Queue<PendingElement> value;
            if (activeQueues.TryGetValue(streamId, out value))
            {
                value.Enqueue(new PendingElement(item, requiredSize, isHeavy));
                return;
            }

            value = new Queue<PendingElement>();
            value.Enqueue(new PendingElement(item, requiredSize, isHeavy));
            // Only a new stream is registered as NonActive; a stream that already has tasks is
            // either running or already sits in a non-running set, and adding it again would let
            // two of its tasks run at once.
            activeQueues[streamId] = value;

            PutInNonRunningQueue(streamId, isHeavy, false);
            // A new stream may satisfy a consumer that is already waiting in Dequeue.
            FlushWaitingDequeue();
        }

        private void PutInNonRunningQueue(TId streamId, bool isHeavy, bool isActive)
        {
            var priority = (int)GetPriority(streamId);
            int task = GetHeavyIndex(isHeavy);
            var activeIndex = GetActiveIndex(isActive);

            nonRunningStreams[priority, task, activeIndex].Add(streamId);
        }

        /// <summary>
        /// Called each time space is available for operation to be enqueued
        /// In case queue is closed, calling this method will have no effect
        /// </summary>
        /// <param name="wantedSize">wanted size</param>
        /// <param name="item">item</param>
        /// <param name="streamId">stream identification</param>
        /// <param name="isHeavy">is heavy operation</param>
        private void SpaceAvailableInQueue(int wantedSize, TTask item, TId streamId, bool isHeavy)
        {
            logger.TraceFormat("Space is now available: stream={0}, task={1}, size={2}, heavy={3}", streamId, item, wantedSize, isHeavy);

            lock (this)
            {
                // Space granted after close is handed straight back, so the pool's total is not
                // lost.
                if (closed)
                {
                    logger.TraceFormat("Space is available, but operation is ignored since queue is closed");
                    queueSpaceMgr.ReturnDataToPool(this, wantedSize);
                    FlushWaitingEnqueue();
                    FlushWaitingFlush();
                    return;
                }

                statManager.Increment(CounterNames.BackpressureNotPendingAnymoreEnqueueOps);
                statManager.Increment(CounterNames.BackpressureEntriesInQueue);
                statManager.Increment(CounterNames.BackpressureEnqueues);
                if (isHeavy)
                {
                    statManager.Increment(CounterNames.BackpressureHeavyEntriesInQueue);
                }

                TrackTask(wantedSize, item, streamId, isHeavy);
                // Tracking the delayed task frees the single pending-enqueue slot, so its caller
                // is told it may enqueue again.
                FlushWaitingEnqueue();
            }
        }

        /// <summary>
        /// Dequeue an operation from the queue. Such operation will be popped from queue.
        /// Operations will be dequeued based on the order that they were enqueued per stream. Streams will be fetched
        /// in a round-robin method
        /// </summary>
        /// <param name="callback">A callback that should be invoked once an item can be dequeued</param>
        /// <returns>Completed if an operation was available right away, Pending if the callback will be invoked later</returns> 
        public ExecutionQueueStatus Dequeue(OnDeque<TTask> callback)
        {
            lock (this)
            {
                // Flush waiting abort
                FlushWaitingAbort();

                TTask result;
                if (TryDequeue(out result))
                {
                    InvokeCallback(callback, result);
                    return ExecutionQueueStatus.Completed;
                }

                pendingDequeueCallbacks.Enqueue(callback);
            }

            return ExecutionQueueStatus.Pending;
        }

        /// <summary>
        /// Mark the task for stream id as completed.
        /// Use this when one of the items that are being served (i.e. that were dequeued) are completely processed
        /// (so that queue can continue with next item in stream)
        /// </summary>
        /// <param name="streamId">identification of a stream</param>
        public void MarkComplete(TId streamId)
        {
            logger.VerboseFormat("Task completion for stream {0}", streamId);

            var numHeavyDequeued = 0;
            lock (this)
            {
                // Get current stream queue
                Queue<PendingElement> taskQueue;
                if (!activeQueues.TryGetValue(streamId, out taskQueue))
                {
                    throw new InvalidOperationException("No active tasks found on running stream");
                }

                // Remove from active
                var dequeuedTaskElement = taskQueue.Dequeue();
                var dequeuedTask = dequeuedTaskElement.element;
                // Memory and the heavy count are released only here, not at dequeue, so a running
                // task keeps its share of the pool until it finishes.
                dequeuedTask.UpdateTaskExecutionCompleted(dequeuedTaskElement.isHeavyTask);

                // Return memory back to pool
                queueSpaceMgr.ReturnDataToPool(this, dequeuedTaskElement.weight);

                if (dequeuedTaskElement.isHeavyTask)
                {
                    activeHeavyTasks--;
                    ++numHeavyDequeued;
                }

                // In any case, if this is the last operation for the stream, then remove the stream from active queue
                if (taskQueue.Count == 0 || droppingTasks)
                {
                    // No more tasks on stream
                    RemoveTask(streamId);
                    // Removing the last stream may be what a pending flush is waiting for.
                    FlushWaitingFlush();
                }
                else
                {
                    // The stream goes back as Active, which the dequeue scan visits before
                    // NonActive streams of the same priority and type, so a stream already under
                    // way keeps going ahead of new ones.
                    PutInNonRunningQueue(streamId, taskQueue.Peek().isHeavyTask, true);
                }

                FlushWaitingDequeue();
            }

            UpdateCountersOnDequeue(1, numHeavyDequeued);
        }

        /// <summary>
        /// Block the queue from flushing. Use it if there is a need to add tasks to the queue that should be flushed
        /// after the call to flush() method has been performed.
        /// </summary>
        public void BlockFlush()
        {
            lock (this)
            {
                flushBlocked = true;
                logger.TraceFormat("Flush operation is blocked");
            }
        }

        /// <summary>
        /// Start flushing this queue. From this point on, no more operations will be accepted into this queue.
        /// Once this function will be called, flush-completed callback will be invoked only after all streams
        /// are being flushed
        /// If working on flush, and new streams are submitted, they will be processed as well.
        /// Will flush only if BlockFlush was not called
        /// </summary>
        /// <param name="flushCompletedCallback">A callback that should be invoked once operation is completed flushing</param>
        public void Flush(OnFlushCompleted flushCompletedCallback)
        {
            lock (this)
            {
                // Once not running, nothing is left to drain, so the callback fires at once unless
                // flush is blocked; a blocked flush drops the callback rather than keeping it.
                if (!running)
                {
                    logger.VerboseFormat("Queue is not processing tasks");
                    if (!flushBlocked)
                    {
                        logger.TraceFormat("Flush is not blocked, invoking on-flush callbacks");
                        InvokeCallback(flushCompletedCallback);
                    }
                    return;
                }

                // Closing rejects new enqueues; tasks already held keep being served until the
                // queue empties.
                closed = true;
                logger.TraceFormat("Queue is closed now");

                flushCompletedCallbacks.Add(flushCompletedCallback);
                FlushWaitingFlush();
            }
        }

        /// <summary>
        /// Mark the given stream as a high priority stream. Such stream's operation will be preferred to other streams
        /// </summary>
        public void SetAsHighPriority(TId streamId)
        {
            lock (this)
            {
                // The stream is recorded even when it has no tasks yet, so a later first task goes
                // straight into the High sets.
                highPriorityStreams.Add(streamId);

                // Move the stream to the higher priority queue
                for (var index = 0; index < NumStreamTypes; index++)
                {
                    for (var active = 0; active < NumActivityTypes; active++)
                    {
                        // A stream sits in at most one set, so the first hit ends the inner
                        // search; a running stream is in no set and moves when it is put back.
                        if (nonRunningStreams[(int)RunningStreamPriority.Low, index, active].Remove(streamId))
                        {
                            // This is the desired queue
                            nonRunningStreams[(int)RunningStreamPriority.High, index, active].Add(streamId);
                            FlushWaitingDequeue();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Remove a stream id from the high priority list
        /// </summary>
        /// <param name="streamId">the stream to remove</param>
        /// <returns>true if removed successfully, false otherwise</returns>
        public bool RemoveFromHighPriorityList(TId streamId)
        {
            lock (this)
            {
                // Returns false when the stream was never marked high, whether or not it has
                // tasks.
                if (highPriorityStreams.Remove(streamId))
                {
                    for (var index = 0; index < NumStreamTypes; index++)
                    {
                        for (var active = 0; active < NumActivityTypes; active++)
                        {
                            if (nonRunningStreams[(int)RunningStreamPriority.High, index, active].Remove(streamId))
                            {
                                nonRunningStreams[(int)RunningStreamPriority.Low, index, active].Add(streamId);
                                break;
                            }
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Set queue in abort mode, optionally dropping all stream tasks
        /// awaiting execution in queue.
        /// 
        /// Important: Abort-completed will be invoked only after all tasks will be
        /// returned to the server (i.e. markComplete will be invoked)
        /// </summary>
        /// <remarks>
        /// Before calling this method, flush should not be called, nor enqueue/dequeue
        /// </remarks>
        /// <param name="dropTasksInQueue">drop queued tasks?</param>
        /// <param name="callback">Callback that should be invokes once queue is aborted</param>
        public void Abort(bool dropTasksInQueue, OnAbortCompleted callback)
        {
            logger.TraceFormat("Abort was invoked, closing queue, drop-tasks-in-queue={0}", dropTasksInQueue);

            lock (this)
            {
                if (activeQueues.Count == 0)
                {
                    logger.TraceFormat("Queue is empty");
                }
                else if (dropTasksInQueue && logger.IsDebugEnabled)
                {
                    DumpQueueContent();
                }

                // Setting running false without closing through flush means flush callbacks
                // already registered are never fired by FlushWaitingFlush.
                closed = true;
                running = false;
                abortCompletedCallbacks.Add(callback);

                if (dropTasksInQueue)
                {
                    // Only streams waiting in a set are dropped; running streams stay in
                    // activeQueues until MarkComplete, and abort completes only when they are
                    // gone.
                    ClearNonRunningStreams();
                    droppingTasks = true;
                }

                // Pending dequeues can now get default results and abort callbacks may fire; a
                // waiting enqueue is released so its caller is not left hanging.
                FlushWaitingDequeue();
                FlushWaitingEnqueue();
            }
        }

        private void DumpQueueContent()
        {
            logger.Debug("Stream ordered queue aborted. Dumping debug info");
            DumpQueueContent(logger, contextId);
        }

        /// <summary>
        /// Reads shared state without taking the lock, so callers from outside must hold it or
        /// accept a torn view.
        /// </summary>
        public void DumpQueueContent(ILogger aLogger, object queueContextId)
        {
            // Dump all running streams
            var iter = activeQueues.GetEnumerator();
            int numStreams = 0;
            while (iter.MoveNext())
            {
                aLogger.DebugFormat("[{0}] Stream {1} has {2} work items", queueContextId, iter.Current.Key, iter.Current.Value.Count);
                foreach (var task in iter.Current.Value)
                {
                    aLogger.DebugFormat("{0} isHeavy: {1}", task.element.ToString(), task.isHeavyTask);
                }

                ++numStreams;
            }

            aLogger.DebugFormat("[{0}] Total number of active streams: {1}", queueContextId, numStreams);

            // Dump high priority streams
            var iterHighPrio = highPriorityStreams.GetEnumerator();
            while (iterHighPrio.MoveNext())
            {
                aLogger.DebugFormat("[{0}] High priority stream: {1}", queueContextId, iterHighPrio.Current);
            }

            // Dump nonRunningStreams
            for (int priority = 0; priority < NumStreamPriorities; priority++)
            {
                var priorityString = priority == (int)RunningStreamPriority.High ? "High" : "Low";
                for (int type = 0; type < NumStreamTypes; type++)
                {
                    var typeString = type == (int)RunningStreamType.Heavy ? "Heavy" : "NonHeavy";
                    for (int runningActivity = 0; runningActivity < NumActivityTypes; runningActivity++)
                    {
                        var runningActivityTypeString = runningActivity == (int)RunningStreamActiveType.Active ? "Active" : "NonActive";
                        if (nonRunningStreams[priority, type, runningActivity].Count != 0)
                        {
                            aLogger.DebugFormat("[{0}] There are {1} non-running streams of type: {2} {3} {4}:",
                                queueContextId, nonRunningStreams[priority, type, runningActivity].Count,
                                priorityString, typeString, runningActivityTypeString);
                            var iterNotRunning = nonRunningStreams[priority, type, runningActivity].GetEnumerator();
                            while (iterNotRunning.MoveNext())
                            {
                                aLogger.DebugFormat("[{0}]    Stream {1}", queueContextId, iterNotRunning.Current);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clear streams that are not being processed and pending
        /// </summary>
        private void ClearNonRunningStreams()
        {
            for (int priority = 0; priority < NumStreamPriorities; priority++)
            {
                for (int type = 0; type < NumStreamTypes; type++)
                {
                    for (int runningActivity = 0; runningActivity < NumActivityTypes; runningActivity++)
                    {
                        foreach (var taskId in nonRunningStreams[priority, type, runningActivity])
                        {
                            // Each dropped stream returns its whole weight to the pool and lowers
                            // the counters by its task count.
                            RemoveTask(taskId);
                        }
                        nonRunningStreams[priority, type, runningActivity].Clear();
                    }
                }
            }
        }

        private void RemoveTask(TId taskId)
        {
            var numElements = 0;
            var numHeavy = 0;
            var dataSize = 0;

            Queue<PendingElement> queue;
            if (activeQueues.TryGetValue(taskId, out queue))
            {
                foreach (var p in queue)
                {
                    ++numElements;
                    numHeavy += p.isHeavyTask ? 1 : 0;
                    dataSize += p.weight;
                }
            }

            activeQueues.Remove(taskId);
            // Skips the pool call when the stream is unknown or its tasks weigh nothing.
            if (dataSize > 0)
            {
                queueSpaceMgr.ReturnDataToPool(this, dataSize);
            }

            UpdateCountersOnDequeue(numElements, numHeavy);
        }

        private bool TryDequeue(out TTask result)
        {
            // Once not running and empty, a dequeue succeeds with a default task; pending dequeue
            // callbacks then receive default values, which is how consumers learn the queue is
            // done.
            if (!running && activeQueues.Count == 0)
            {
                logger.VerboseFormat("Queue is not processing tasks");
                result = default(TTask);
                return true;
            }
            
            // Perform traversal over all queues, starting from the highest priority one
            for (var priority = 0; priority < NumStreamPriorities; priority++)
            {
                for (var type = 0; type < NumStreamTypes; type++)
                {
                    for (var runningActivity = 0; runningActivity < NumActivityTypes; runningActivity++)
                    {
                        // high priority streams and non-heavy tasks are not limited by maxHeavyTasks
                        if (priority == (int)RunningStreamPriority.High ||
                            type != (int)RunningStreamType.Heavy ||
                            activeHeavyTasks < maxHeavyTasks)
                        {
                            // Get a task
                            if (TryDequeFromSet(nonRunningStreams[priority, type, runningActivity], out result))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            result = default(TTask);
            return false;
        }

        private bool TryDequeFromSet(HashSet<TId> set, out TTask result)
        {
            if (set.Count == 0)
            {
                result = default(TTask);
                return false;
            }

            // Get a stream which was not being registered
            var iter = set.GetEnumerator();

            if (!iter.MoveNext())
            {
                // A non-empty HashSet always yields an element, so this guards an inconsistent
                // state only.
                throw new InvalidOperationException("No running streams found, but stream count is > 0");
            }

            var currentTaskId = iter.Current;

            // Remove it from this data-structure
            set.Remove(currentTaskId);

            // Get a task from the queue
            Queue<PendingElement> activeQueue;
            // Every id in a non-running set must have a queue here; a miss means the sets and
            // activeQueues have diverged.
            if (!activeQueues.TryGetValue(currentTaskId, out activeQueue))
            {
                throw new InvalidOperationException("No active tasks found on running stream");
            }

            // The stream stays in activeQueues with its head still queued; only MarkComplete pops
            // it, so the head is the task now running and the stream is in no non-running set
            // until then, which keeps one task per stream in flight.
            var peekItem = activeQueue.Peek();
            if (peekItem.isHeavyTask)
            {
                activeHeavyTasks++;
            }

            result = peekItem.element;
            result.UpdateTaskExecutionStart(peekItem.isHeavyTask);
            return true;
        }

        private void FlushWaitingEnqueue()
        {
            if (pendingEnqueueCallback == null)
            {
                return;
            }

            var callback = pendingEnqueueCallback;
            pendingEnqueueCallback = null;
            InvokeCallback(callback, pendingEnqueueTask);
        }

        /// <summary>
        /// If there are any callbacks on flush, and queue is not running anymore ==> flush it
        /// 
        /// More conditions:  
        /// Close and not running
        /// No more pending space callbacks
        /// No more active queues
        /// </summary>
        private void FlushWaitingFlush()
        {
            // Flush completes only after close, with no enqueue waiting for space and every stream
            // drained.
            if (!closed || !running || pendingEnqueueCallback != null || activeQueues.Count != 0)
            {
                return;
            }

            // Switching to not running before serving pending dequeues makes them receive default
            // results.
            running = false;
            logger.TraceFormat("Queue is closed, and not going to process tasks anymore");
            FlushWaitingDequeue();

            if (!flushBlocked)
            {
                logger.TraceFormat("Flush is not blocked, invoking on-flush callbacks");

                foreach (var callback in flushCompletedCallbacks)
                {
                    InvokeCallback(callback);
                }
            }

            // Callbacks are cleared even when flush is blocked, so a blocked flush never reports
            // completion later.
            flushCompletedCallbacks.Clear();
        }

        /// <summary>
        /// If there are any callbacks on pending-operations (i.e. TryDequeue is waiting on queue to contain an element)
        /// and there are elements to return ==> call it
        /// </summary>
        private void FlushWaitingDequeue()
        {
            FlushWaitingAbort();
            while (pendingDequeueCallbacks.Count != 0)
            {
                TTask res;
                if (!TryDequeue(out res))
                {
                    break;
                }

                var nextCallback = pendingDequeueCallbacks.Dequeue();
                InvokeCallback(nextCallback, res);
            }
        }

        /// <summary>
        /// check on whether the queue can be aborted.
        /// if not running, and active queues is empty, can abort it.
        /// </summary>
        private void FlushWaitingAbort()
        {
            // Runs on every dequeue path; with no callbacks registered it does nothing beyond the
            // log.
            if (running || activeQueues.Count != 0)
            {
                return;
            }

            logger.VerboseFormat("Queue is not processing tasks");
            foreach (var callback in abortCompletedCallbacks)
            {
                InvokeCallback(callback);
            }

            abortCompletedCallbacks.Clear();
        }

        public override string ToString()
        {
            return contextId.ToString();
        }

        #endregion

        #region Util methods

        private RunningStreamPriority GetPriority(TId streamId)
        {
            if (highPriorityStreams.Contains(streamId))
            {
                return RunningStreamPriority.High;
            }
            return RunningStreamPriority.Low;
        }

        private static int GetHeavyIndex(bool isHeavy)
        {
            if (isHeavy)
            {
                return (int)RunningStreamType.Heavy;
            }
            return (int)RunningStreamType.NonHeavy;
        }

        private static int GetActiveIndex(bool isActive)
        {
            if (isActive)
            {
                return (int)RunningStreamActiveType.Active;
            }
            return (int)RunningStreamActiveType.NonActive;
        }

        /// <summary>
        /// Callbacks run on another thread through ThreadUtils, never inside the lock, so they may
        /// call back into this queue without deadlocking on it.
        /// </summary>
        private static void InvokeCallback(OnQueueFreed<TTask> callback, TTask item)
        {
            ThreadUtils.QueueWorkItem(callback.Invoke, item);
        }

        private static void InvokeCallback(OnFlushCompleted callback)
        {
            ThreadUtils.QueueWorkItem(callback.Invoke);
        }

        private static void InvokeCallback(OnAbortCompleted callback)
        {
            ThreadUtils.QueueWorkItem(callback.Invoke);
        }
        
        private static void InvokeCallback(OnDeque<TTask> callback, TTask param)
        {
            ThreadUtils.QueueWorkItem(callback.Invoke, param);
        }

        /// <summary>
        /// Called outside the lock from MarkComplete, so counters can briefly lag the queue state.
        /// </summary>
        private static void UpdateCountersOnDequeue(int numUsed, int numHeavy)
        {
            statManager.Subtract(CounterNames.BackpressureEntriesInQueue, numUsed);
            statManager.Subtract(CounterNames.BackpressureHeavyEntriesInQueue, numHeavy);
            statManager.Add(CounterNames.BackpressureDequeues, numUsed);
        }

        #endregion
    }
}
