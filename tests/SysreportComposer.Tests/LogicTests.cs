using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Xunit;

namespace SysreportComposer.Tests
{
    public class LogicTests
    {
        [Fact]
        public void TheFtpTestGoesToTheCustomersFolderOfTheSysreportSite()
        {
            Assert.Equal("ftp://ftpsite.example/autoMirageSysreport/Acme",
                         SysreportComposerLogicUtils.CreateFtpPathWithCustomerName("ftpsite.example", "autoMirageSysreport", "Acme"));
            Assert.Equal("ftp://host/dir/Acme",
                         SysreportComposerLogicUtils.CreateFtpPathWithCustomerName("ftp://host/", "/dir/", "Acme"));
        }

        [Fact]
        public void ATestsProgressAndFailureReachTheWindow()
        {
            var progress = new List<string>();
            RunWorkerCompletedEventArgs completed = null;
            var done = new ManualResetEvent(false);
            SysreportComposerLogicRunner.Start(
                (worker, args) =>
                {
                    ((BackgroundWorker)worker).ReportProgress(50, "half way: " + args.Argument);
                    throw new System.Exception("no backup file");
                },
                (s, e) => progress.Add((string)e.UserState),
                (s, e) => { completed = e; done.Set(); },
                "db");

            Assert.True(done.WaitOne(5000));
            Assert.Equal("no backup file", completed.Error.Message);
            Assert.Contains("half way: db", progress);
        }

        [Fact]
        public void AToolsOutputLinesGoToTheLog()
        {
            var lines = new List<string>();
            var process = SysreportComposerLogicUtils.CreateProcessRunner("/bin/sh", "-c \"echo first; echo second >&2\"", null, null,
                (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); });
            process.StartInfo.WorkingDirectory = "/";
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();

            Assert.Contains("first", lines);
            Assert.Contains("second", lines);
        }
    }
}
