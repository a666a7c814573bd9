using System.ComponentModel;
using System.Threading;
using Xunit;

namespace SysreportComposer.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// Every step's logic runs through the logic runner, as the window's tester starts it: what
        /// the step reports goes to the step's output and what it throws fails the step.
        /// </summary>
        [Fact]
        public void AStepsProgressAndFailureReachTheWindow()
        {
            string progress = null;
            RunWorkerCompletedEventArgs completed = null;
            var reported = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            SysreportComposerLogicRunner.Start(
                (worker, args) =>
                {
                    ((BackgroundWorker)worker).ReportProgress(50, "half way: " + args.Argument);
                    throw new System.Exception("no backup file");
                },
                (s, e) => { progress = (string)e.UserState; reported.Set(); },
                (s, e) => { completed = e; done.Set(); },
                "db");

            Assert.True(WaitHandle.WaitAll(new WaitHandle[] { reported, done }, 5000));
            Assert.Equal("no backup file", completed.Error.Message);
            Assert.Equal("half way: db", progress);
        }
    }
}
