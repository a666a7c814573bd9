using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Runs the work queue: each worker thread claims the next due entry, builds its task back
    /// from the saved text (through the class that carries the entry's SerializableWorkTask
    /// type), runs it, and then drops the entry when the task finished, or saves the task back
    /// with the due time its result asks for. An entry the administrator canceled is canceled
    /// instead of run.
    /// </summary>
    public class WorkQueueScheduler : IWorkQueueScheduler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WorkQueueScheduler));

        private readonly IWorkQueue workQueue;
        private readonly int pollingIntervalMs;
        private readonly int threadNumber;
        private readonly ITimeService timeService;
        private readonly IThreadSleepUtils threadSleepUtils;
        private readonly IServerCommonEnvironment serverCommonEnvironment;
        private readonly WaitServices waitServices;
        private readonly IReporterProvider reporterProvider;
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private readonly List<Thread> workers = new List<Thread>();
        private QueueStatus queueStatus = new QueueStatus();
        private IDictionary<WorkTasks, Type> taskTypes;

        public WorkQueueScheduler(IWorkQueue workQueue, int pollingIntervalMs, int threadNumber, ITimeService timeService,
                                  IThreadSleepUtils threadSleepUtils, IServerCommonEnvironment serverCommonEnvironment,
                                  WaitServices waitServices, IReporterProvider reporterProvider)
        {
            this.workQueue = workQueue;
            this.pollingIntervalMs = pollingIntervalMs;
            this.threadNumber = threadNumber;
            this.timeService = timeService;
            this.threadSleepUtils = threadSleepUtils;
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.waitServices = waitServices;
            this.reporterProvider = reporterProvider;
        }

        public void Start(int delayBeforeStartMs)
        {
            lock (workers)
            {
                stopEvent.Reset();
                queueStatus = new QueueStatus();
                for (int i = 0; i < threadNumber; i++)
                {
                    var worker = new Thread(() => Work(delayBeforeStartMs)) { IsBackground = true, Name = "WorkQueue-" + i };
                    workers.Add(worker);
                    worker.Start();
                }
            }
        }

        public void Stop()
        {
            queueStatus.Stop();
            stopEvent.Set();
        }

        public void BlockUntilStopped()
        {
            List<Thread> running;
            lock (workers)
            {
                running = new List<Thread>(workers);
                workers.Clear();
            }
            foreach (Thread worker in running)
            {
                waitServices.Join(worker);
            }
        }

        public long EnqueueTask(WorkTaskLongDuration task, IEnumerable<PvdId> pvdIds)
        {
            return EnqueueTask(task, 0, pvdIds);
        }

        public long EnqueueTask(WorkTaskLongDuration task, long delayMs, IEnumerable<PvdId> pvdIds)
        {
            return EnqueueTask(task, delayMs, pvdIds, workQueue.Dispatcher);
        }

        public long EnqueueTask(WorkTaskLongDuration task, long delayMs, IEnumerable<PvdId> pvdIds, TaskDispatcherType dispatcher)
        {
            var entity = CreateEntity(task.WorkTaskType, task.Serialize(), delayMs, dispatcher);
            entity.TaskId = task.TaskID == null ? (int?) null : task.TaskID.Id;
            return Enqueue(entity, pvdIds);
        }

        public long EnqueueTask(WorkTasks type, string serializedTask, IEnumerable<PvdId> pvdIds, TaskDispatcherType dispatcher)
        {
            return Enqueue(CreateEntity(type, serializedTask, 0, dispatcher), pvdIds);
        }

        private WorkQueueEntity CreateEntity(WorkTasks type, string serializedTask, long delayMs, TaskDispatcherType dispatcher)
        {
            return new WorkQueueEntity
            {
                Type = type,
                Task = serializedTask,
                Dispatcher = dispatcher,
                DueDate = timeService.UtcNow.AddMilliseconds(delayMs),
                Executing = false,
                ImmediateAction = WorkQueueEntityAction.None
            };
        }

        private long Enqueue(WorkQueueEntity entity, IEnumerable<PvdId> pvdIds)
        {
            workQueue.Add(entity, pvdIds ?? new PvdId[0]);
            logger.DebugFormat("Enqueued work task {0}", entity);
            return entity.ID;
        }

        private void Work(int delayBeforeStartMs)
        {
            if (waitServices.WaitOne(stopEvent, TimeSpan.FromMilliseconds(delayBeforeStartMs)))
            {
                return;
            }
            while (!queueStatus.TasksShouldStop)
            {
                WorkQueueEntity entity = null;
                try
                {
                    entity = workQueue.Head();
                }
                catch (Exception e)
                {
                    logger.Error("Failed reading the work queue", e);
                    threadSleepUtils.Sleep(pollingIntervalMs);
                    continue;
                }

                if (entity == null)
                {
                    if (waitServices.WaitOne(stopEvent, TimeSpan.FromMilliseconds(pollingIntervalMs)))
                    {
                        return;
                    }
                    continue;
                }
                Execute(entity);
            }
        }

        /// <summary>
        /// Runs one claimed entry and puts the outcome back in the queue.
        /// </summary>
        [PublicForTestPurposes]
        public void Execute(WorkQueueEntity entity)
        {
            WorkTaskLongDuration task;
            try
            {
                task = CreateTask(entity);
            }
            catch (Exception e)
            {
                // An entry no class can read would fail on every run: it leaves the queue.
                logger.Error(string.Format("Cannot build work task {0}; removing it", entity), e);
                workQueue.Remove(entity.ID);
                return;
            }

            try
            {
                if (entity.ImmediateAction == WorkQueueEntityAction.Cancel)
                {
                    task.CancelTask();
                    workQueue.Remove(entity.ID);
                    return;
                }

                TaskExecutionResult result = task.RunTask(queueStatus);
                if (result.Finished)
                {
                    workQueue.Remove(entity.ID);
                }
                else
                {
                    workQueue.Update(entity.ID, task.Serialize(), timeService.UtcNow + result.RescheduleDelay, false,
                                     entity.ImmediateAction, null, 0);
                }
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Work task {0} failed", entity), e);
                DateTime firstFailure = entity.FirstFailureInSequence ?? timeService.UtcNow;
                workQueue.Update(entity.ID, entity.Task, timeService.UtcNow.AddMilliseconds(pollingIntervalMs), false,
                                 entity.ImmediateAction, firstFailure, entity.FailuresInSequence + 1);
            }
        }

        private WorkTaskLongDuration CreateTask(WorkQueueEntity entity)
        {
            Type type;
            if (!TaskTypes.TryGetValue(entity.Type, out type))
            {
                throw new InvalidOperationException("No work task class for " + entity.Type);
            }
            var environment = new TaskEnvironment(serverCommonEnvironment, workQueue.ServerStorageAdapter, reporterProvider, this);
            var task = (WorkTaskLongDuration) Activator.CreateInstance(type, environment, entity.Task);
            task.WorkQueueId = entity.ID;
            if (entity.TaskId != null)
            {
                task.TaskID = new TaskId(entity.TaskId.Value);
            }
            return task;
        }

        /// <summary>
        /// The work task classes of every loaded assembly, by the queue type they are stored as.
        /// </summary>
        private IDictionary<WorkTasks, Type> TaskTypes
        {
            get
            {
                if (taskTypes == null)
                {
                    var types = new Dictionary<WorkTasks, Type>();
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type[] assemblyTypes;
                        try
                        {
                            assemblyTypes = assembly.GetTypes();
                        }
                        catch (ReflectionTypeLoadException e)
                        {
                            assemblyTypes = e.Types.Where(t => t != null).ToArray();
                        }
                        foreach (Type type in assemblyTypes)
                        {
                            var attribute = (SerializableWorkTaskAttribute) type.GetCustomAttribute(typeof(SerializableWorkTaskAttribute), false);
                            if (attribute != null)
                            {
                                types[attribute.WorkTask] = type;
                            }
                        }
                    }
                    taskTypes = types;
                }
                return taskTypes;
            }
        }
    }
}
