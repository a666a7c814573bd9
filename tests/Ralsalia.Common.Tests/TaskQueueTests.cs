using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common.DataStructures;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class TaskQueueTests
    {
        private sealed class Task : IStatManagerUpdater
        {
            public void UpdateTaskExecutionCompleted(bool isHeavy)
            {
            }

            public void UpdateTaskExecutionStart(bool isHeavy)
            {
            }

            public void UpdateEnqueueTask(bool isHeavy)
            {
            }
        }

        [Fact]
        public void AQueueOverItsShareOrOverThePoolWaitsUntilARunTaskReturnsItsSpace()
        {
            var pool = new ExecutionQueueGlobalMemoryPool(100, 60);
            var first = new ExecutionQueue<Task, string>(pool, 1);
            var second = new ExecutionQueue<Task, string>(pool, 1);
            var third = new ExecutionQueue<Task, string>(pool, 1);
            var firstFreed = new ManualResetEventSlim();
            var thirdFreed = new ManualResetEventSlim();

            Assert.Equal(ExecutionQueueStatus.Completed, first.Enqueue("a", new Task(), 50, task => { }, false));
            Assert.Equal(ExecutionQueueStatus.Pending, first.Enqueue("a", new Task(), 20, task => firstFreed.Set(), false));
            Assert.Equal(ExecutionQueueStatus.Completed, second.Enqueue("b", new Task(), 40, task => { }, false));
            Assert.Equal(ExecutionQueueStatus.Pending, third.Enqueue("c", new Task(), 30, task => thirdFreed.Set(), false));

            first.Dequeue(task => { });
            first.MarkComplete("a");
            Assert.True(firstFreed.Wait(5000));
            Assert.True(thirdFreed.Wait(5000));

            var weightless = new ExecutionQueue<Task, string>(pool, 1);
            var drained = new ManualResetEventSlim();
            weightless.Enqueue("d", new Task(), 0, task => { }, false);
            weightless.Enqueue("d", new Task(), 0, task => { }, false);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(ExecutionQueueStatus.Completed, weightless.Dequeue(task => { }));
                weightless.MarkComplete("d");
            }
            weightless.Flush(() => drained.Set());
            Assert.True(drained.Wait(5000));
        }

        [Fact]
        public void AStopWaitsForTheRunningTasksAndTellsLaterOnesToStop()
        {
            var status = new StoppableQueueStatus();
            object processing = new object(), copying = new object();
            var stopped = new List<string>();
            status.StoppableTaskStarted(processing);
            status.StoppableTaskStarted(copying);
            Assert.False(status.TerminateTaskIfShouldStop(processing));

            status.WaitForTermination(() => stopped.Add("first"));
            Assert.True(status.TerminateTaskIfShouldStop(processing));
            status.StoppableTaskTerminated(processing);
            Assert.Empty(stopped);
            status.StoppableTaskTerminated(copying);
            Assert.Equal(new[] { "first" }, stopped);

            Assert.False(status.StoppableTaskStarted(new object()));
            status.WaitForTermination(() => stopped.Add("again"));
            Assert.Equal(new[] { "first", "again" }, stopped);
        }

        [Fact]
        public void FlushWhileAnEnqueueWaitsForSpaceCompletesOnceTheRunningTaskEnds()
        {
            var pool = new ExecutionQueueGlobalMemoryPool(100, 60);
            var queue = new ExecutionQueue<Task, string>(pool, 1);
            var flushed = new ManualResetEventSlim();
            queue.Enqueue("a", new Task(), 50, task => { }, false);
            Assert.Equal(ExecutionQueueStatus.Pending, queue.Enqueue("a", new Task(), 20, task => { }, false));

            queue.Flush(() => flushed.Set());
            queue.Dequeue(task => { });
            queue.MarkComplete("a");

            Assert.True(flushed.Wait(5000));
        }
    }
}
