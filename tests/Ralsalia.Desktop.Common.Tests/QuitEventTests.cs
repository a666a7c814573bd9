using System;
using System.Threading;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    [Collection("World")]
    public class QuitEventTests
    {
        private readonly TestWorld world = new TestWorld();

        [Fact]
        public void CheckQuitEventThrowsOnceSetExceptOnTheIgnoredThread()
        {
            world.Quit.CheckQuitEvent();
            world.Quit.SetQuitEvent();
            Assert.Throws<QuitEventException>(() => world.Quit.CheckQuitEvent());
            Assert.Throws<QuitEventException>(() => world.Quit.CheckQuitEvent());

            world.Quit.IgnoreQuitEventForThread(Thread.CurrentThread.ManagedThreadId);
            world.Quit.CheckQuitEvent();
            world.Quit.ResetIgnoreQuitEvent();
            Assert.Throws<QuitEventException>(() => world.Quit.CheckQuitEvent());
        }

        [Fact]
        public void RunTillQuitHandsBackTheActionsExceptionWhenItEnds()
        {
            Exception inner;
            Assert.False(world.Quit.RunTillQuit(() => { throw new InvalidOperationException("bad"); }, TimeSpan.FromSeconds(10), out inner));
            Assert.Equal("bad", inner.Message);
            Assert.Throws<InvalidOperationException>(() => world.Quit.UnsafeRunTillQuit(() => { throw new InvalidOperationException(); }, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void RunTillQuitReportsATimeout()
        {
            Exception inner;
            Assert.True(world.Quit.RunTillQuit(() => Thread.Sleep(2000), TimeSpan.FromMilliseconds(50), out inner));
        }

        [Fact]
        public void RunTillQuitThrowsWhenQuitIsSetWhileWaiting()
        {
            Exception inner;
            new Thread(() => { Thread.Sleep(50); world.Quit.SetQuitEvent(); }).Start();
            Assert.Throws<QuitEventException>(() => world.Quit.RunTillQuit(() => Thread.Sleep(2000), TimeSpan.FromSeconds(10), out inner));
        }

        [Fact]
        public void RunTillQuitWithPollPollsUntilTheActionEndsOrTheTimeoutPasses()
        {
            Exception inner;
            int polls = 0;
            Assert.False(world.Quit.RunTillQuitWithPoll(() => Thread.Sleep(300), TimeSpan.FromSeconds(10), out inner, () => polls++, TimeSpan.FromMilliseconds(20)));
            Assert.True(polls > 0);
            Assert.True(world.Quit.RunTillQuitWithPoll(() => Thread.Sleep(2000), TimeSpan.FromMilliseconds(100), out inner, () => { }, TimeSpan.FromMilliseconds(20)));
        }
    }

    [Collection("World")]
    public class WorkerThreadTests
    {
        private readonly TestWorld world = new TestWorld();

        [Fact]
        public void RunsAtOnceAgainOnWakeupAndStopsOnAbort()
        {
            var ran = new Semaphore(0, 10);
            var worker = new WorkerThread(() => ran.Release(), 60000);
            Assert.True(ran.WaitOne(5000));
            worker.Wakeup();
            Assert.True(ran.WaitOne(5000));
            worker.Abort(true);
            Assert.True(worker.ShouldQuit());
            Assert.False(ran.WaitOne(100));
        }

        [Fact]
        public void QuitEndsTheLoopQuietlyAndAnyOtherFailureIsAMalfunction()
        {
            new WorkerThread(() => { throw new QuitEventException(); }, 10).Abort(true);
            Assert.Empty(world.Malfunctions);
            new WorkerThread(() => { throw new InvalidOperationException("broken"); }, 10).Abort(true);
            Assert.Contains("broken", Assert.Single(world.Malfunctions));
        }
    }

    [Collection("World")]
    public class SynchronizerTests
    {
        private readonly TestWorld world = new TestWorld();

        [Fact]
        public void HoldsTheLockUntilDisposedAndWakesOnPulse()
        {
            var lockObject = new object();
            bool freeWhileHeld = true;
            using (var sync = new Synchronizer(lockObject))
            {
                var other = new Thread(() => freeWhileHeld = Monitor.TryEnter(lockObject));
                other.Start();
                other.Join();
                Assert.False(freeWhileHeld);
                new Thread(() => { using (var s = new Synchronizer(lockObject)) s.Pulse(); }).Start();
                Assert.True(sync.Wait(5000));
            }
            Assert.True(Monitor.TryEnter(lockObject));
            Monitor.Exit(lockObject);
        }
    }
}
