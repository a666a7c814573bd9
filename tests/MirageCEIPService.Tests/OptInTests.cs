using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace MirageCEIPService.Tests
{
    // The service looks for conf/, logs/ and jre/ beside its own assembly: here the test's output
    // folder, which the build fills with the opt-in file and the stand-in java.exe.
    public class OptInTests
    {
        class Service : MirageCEIPService
        {
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
            public Process Uploader => (Process)typeof(MirageCEIPService)
                .GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        static readonly string Dir = Path.GetDirectoryName(typeof(MirageCEIPService).Assembly.Location);
        static readonly string Conf = Path.Combine(Dir, "conf", "JoinCEIP.conf");
        static readonly string Log = Path.Combine(Dir, "logs", "MirageCEIPService.log");

        static Service StartWith(string conf)
        {
            // OnStart leaves the opt-in file open when it starts nothing; let that handle go first.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (conf == null) File.Delete(Conf); else File.WriteAllText(Conf, conf);
            if (File.Exists(Log)) File.Delete(Log);
            var service = new Service();
            service.Start();
            return service;
        }

        [Fact]
        public void OptInStartsTheUploaderAfterTheWaitAndStopKillsIt()
        {
            var service = StartWith("yes\n");
            var uploader = service.Uploader;
            Assert.NotNull(uploader);
            Assert.False(uploader.HasExited);
            Assert.Contains("Java process started", File.ReadAllText(Log));
            service.Stop();
            Assert.True(uploader.WaitForExit(5000));
        }

        [Theory]
        [InlineData("NO\nYES\n", "customer do not want to participate")]
        [InlineData(null, "Cannot find whether customer join CEIP")]
        [InlineData("", "Cannot read JoinCEIP.conf")]
        public void WithoutOptInNothingStarts(string conf, string logged)
        {
            var service = StartWith(conf);
            Assert.Null(service.Uploader);
            var log = File.ReadAllText(Log);
            Assert.Contains(logged, log);
            Assert.DoesNotContain("Starting JRE", log);
        }

        [Fact]
        public void StopAfterTheUploaderEndedOnItsOwnSucceeds()
        {
            var service = StartWith("yes\n");
            service.Uploader.Kill();
            Assert.True(service.Uploader.WaitForExit(5000));
            service.Stop();
            Assert.Contains("Service OnStop", File.ReadAllText(Log));
        }
    }
}
