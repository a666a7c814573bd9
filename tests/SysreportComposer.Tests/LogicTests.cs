using System.ComponentModel;
using System.Threading;
using Xunit;

namespace SysreportComposer.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// The runner's worker takes progress reports: every step's logic reports its progress, and
        /// a worker that did not take them would fail the step at its first report.
        /// </summary>
        [Fact]
        public void TheRunnersWorkerTakesProgressReports()
        {
            RunWorkerCompletedEventArgs completed = null;
            var done = new ManualResetEvent(false);
            SysreportComposerLogicRunner.Start((worker, args) => ((BackgroundWorker)worker).ReportProgress(50, args.Argument),
                (s, e) => { }, (s, e) => { completed = e; done.Set(); }, "db");

            Assert.True(done.WaitOne(5000));
            Assert.Null(completed.Error);
        }
    }
}
