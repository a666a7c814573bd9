/*
 * Defines the three task kinds that DataHandler queues: data blocks, stream opens and stream
 * closes. Each one records its queue and run statistics under its own counters. The controller is
 * expected to call UpdateEnqueueTask, then UpdateTaskExecutionStart, then
 * UpdateTaskExecutionCompleted, passing the same isHeavy to all three. The flag picks the heavy or
 * non-heavy counter family. The timestamps set in the first two calls feed the durations measured
 * in the last one.
 */
using System;
using Ralsalia.Common.Stat;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
    public class DataHandlerExecutionTask : ExecutionTask
    {
        /// <summary>
        /// The block as received; its length is also shown by ToString.
        /// </summary>
        public byte[] DataBuffer { get; private set; }

        public bool IsLast { get; private set; }

        public DataHandlerExecutionTask(int id, string name, byte[] dataBuffer, int weight, bool isLast)
            : base(id, name)
        {
            DataBuffer = dataBuffer;
            // The weight is whatever the caller passes. DataHandler passes the block length.
            Weight = weight;
            IsLast = isLast;
        }

        public override string ToString()
        {
            return string.Format("[Buffer: id={0}, name={1}, length={2}, weight={3}, last={4}, creation time={5}]",
                            Id, Name, DataBuffer.Length, Weight, IsLast, CreationTime);
        }

        /// <summary>
        /// Undoes both counters raised earlier and records two durations. Example: a task enqueued
        /// at t, started at t+40 ms and completed at t+100 ms adds 60 to the duration counter and
        /// 100 to the time-in-queue counter, which therefore includes the run time.
        /// </summary>
        public override void UpdateTaskExecutionCompleted(bool isHeavy)
        {
            statManager.Add(isHeavy ? CounterNames.ExecutionTaskDataHeavyDuration : CounterNames.ExecutionTaskDataNonHeavyDuration, GetDuration(StartExecutionTime));
            statManager.Decrement(isHeavy ? CounterNames.ExecutionTaskDataHeavyInQueue : CounterNames.ExecutionTaskDataNonHeavyInQueue);
            statManager.Decrement(isHeavy ? CounterNames.ExecutionTaskDataHeavyRunning : CounterNames.ExecutionTaskDataNonHeavyRunning);
            statManager.IncrementByContext(isHeavy ? CounterNames.ExecutionTaskDataHeavyTimeInQueue : CounterNames.ExecutionTaskDataNonHeavyTimeInQueue, GetDuration(EnqueueTime));
        }

        public override void UpdateTaskExecutionStart(bool isHeavy)
        {
            // Must run before UpdateTaskExecutionCompleted. Otherwise StartExecutionTime is still
            // default and the measured duration is enormous.
            StartExecutionTime = DateTime.UtcNow;
            statManager.Increment(isHeavy ? CounterNames.ExecutionTaskDataHeavyRunning : CounterNames.ExecutionTaskDataNonHeavyRunning);
        }

        public override void UpdateEnqueueTask(bool isHeavy)
        {
            // The in-queue counter stays raised until completion, not just until execution starts,
            // since only UpdateTaskExecutionCompleted decrements it.
            statManager.Increment(isHeavy ? CounterNames.ExecutionTaskDataHeavyInQueue : CounterNames.ExecutionTaskDataNonHeavyInQueue);
            EnqueueTime = DateTime.UtcNow;
        }
    }

    public class OpenStreamTask : ExecutionTask
    {
        public TransferStreamInfo Info { get; private set; }

        public IXmitTarget ResponseCallback { get; private set; }

        public OpenStreamTask(int id, string name,
            TransferStreamInfo info, IXmitTarget responseCallback)
            : base(id, name)
        {
            Info = info;
            ResponseCallback = responseCallback;
            // An open carries no payload, so it weighs nothing.
            Weight = 0;
        }

        public override string ToString()
        {
            return string.Format("[OpenStream: id={0}, weight={1}, info={2}, creation time={3}]",
                            Id, Weight, Info, CreationTime);
        }

        public override void UpdateTaskExecutionCompleted(bool isHeavy)
        {
            statManager.Add(isHeavy ? CounterNames.ExecutionTaskOpenHeavyDuration : CounterNames.ExecutionTaskOpenNonHeavyDuration, GetDuration(StartExecutionTime));
            statManager.Decrement(isHeavy ? CounterNames.ExecutionTaskOpenHeavyInQueue : CounterNames.ExecutionTaskOpenNonHeavyInQueue);
            statManager.Decrement(isHeavy ? CounterNames.ExecutionTaskOpenHeavyRunning : CounterNames.ExecutionTaskOpenNonHeavyRunning);
            statManager.IncrementByContext(isHeavy ? CounterNames.ExecutionTaskOpenHeavyTimeInQueue : CounterNames.ExecutionTaskOpenNonHeavyTimeInQueue, GetDuration(EnqueueTime));
        }

        public override void UpdateTaskExecutionStart(bool isHeavy)
        {
            StartExecutionTime = DateTime.UtcNow;
            statManager.Increment(isHeavy ? CounterNames.ExecutionTaskOpenHeavyRunning : CounterNames.ExecutionTaskOpenNonHeavyRunning);
        }

        public override void UpdateEnqueueTask(bool isHeavy)
        {
            statManager.Increment(isHeavy ? CounterNames.ExecutionTaskOpenHeavyInQueue : CounterNames.ExecutionTaskOpenNonHeavyInQueue);
            EnqueueTime = DateTime.UtcNow;
        }
    }

    public class CloseStreamTask : ExecutionTask
    {
        /// <summary>
        /// Weight here comes from the stream name's length, not from any data size.
        /// </summary>
        public CloseStreamTask(int id, string name)
            : base(id, name)
        {
            // A close chained after a block from an unknown stream has a null name and weighs 0.
            Weight = name == null ? 0 : name.Length;
        }

        public override string ToString()
        {
            return string.Format("[CloseStream: id={0}, name={1}, weight={2}, creation time={3}]",
                             Id, Name, Weight, CreationTime);
        }

        public override void UpdateTaskExecutionCompleted(bool isHeavy)
        {
            statManager.Add(isHeavy ? CounterNames.ExecutionTaskCloseHeavyDuration : CounterNames.ExecutionTaskCloseNonHeavyDuration, GetDuration(StartExecutionTime));
            statManager.Decrement(isHeavy ? CounterNames.ExecutionTaskCloseHeavyInQueue : CounterNames.ExecutionTaskCloseNonHeavyInQueue);
            statManager.Decrement(isHeavy ? CounterNames.ExecutionTaskCloseHeavyRunning : CounterNames.ExecutionTaskCloseNonHeavyRunning);
            statManager.IncrementByContext(isHeavy ? CounterNames.ExecutionTaskCloseHeavyTimeInQueue : CounterNames.ExecutionTaskCloseNonHeavyTimeInQueue, GetDuration(EnqueueTime));
        }

        public override void UpdateTaskExecutionStart(bool isHeavy)
        {
            StartExecutionTime = DateTime.UtcNow;
            statManager.Increment(isHeavy ? CounterNames.ExecutionTaskCloseHeavyRunning : CounterNames.ExecutionTaskCloseNonHeavyRunning);
        }

        public override void UpdateEnqueueTask(bool isHeavy)
        {
            statManager.Increment(isHeavy ? CounterNames.ExecutionTaskCloseHeavyInQueue : CounterNames.ExecutionTaskCloseNonHeavyInQueue);
            EnqueueTime = DateTime.UtcNow;
        }
    }
}
