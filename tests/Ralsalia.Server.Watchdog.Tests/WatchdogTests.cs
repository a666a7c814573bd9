using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Ralsalia.Server.Watchdog.Tests
{
    /// <summary>
    /// Drives the runner and the watcher as ServiceMain joins them. The runner writes the real
    /// watchdog log (under MONO_IOMAP=all), so the tests share one class and run one at a time.
    /// Mono cannot read a service's state, so the watcher's timer is left off and its change of
    /// state and port check are called directly.
    /// </summary>
    public class WatchdogTests
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Ralsalia Mirage\\Watchdog\\Watchdog.log");

        private static EventLog NewEventLog()
        {
            return new EventLog { Source = "EvteTo Mirage Watchdog service" };
        }

        private static ExternalRunner NewRunner(string deadArgs, string fullArgs, string aliveArgs)
        {
            return new ExternalRunner("/bin/echo", deadArgs, "/bin/echo", fullArgs, "/bin/echo", aliveArgs, NewEventLog());
        }

        private static Watcher NewWatcher(int port, Action<State> onStateChanged)
        {
            return new Watcher(Timeout.Infinite, "EvteToMirageServer", port, onStateChanged, NewEventLog());
        }

        private static object Call(Watcher watcher, string method, params object[] args)
        {
            return typeof(Watcher).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(watcher, args);
        }

        private static string ReadLog(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static string[] LinesWrittenDuring(Action action)
        {
            var before = ReadLog(LogPath).Length;
            action();
            var after = ReadLog(LogPath);
            // A rotation during the action moved the lines written before it into ".old".
            var written = after.Length >= before ? after.Substring(before) : ReadLog(LogPath + ".old").Substring(before) + after;
            return written
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.TrimEnd('\r'))
                .ToArray();
        }

        [Fact]
        public void EachChangeOfStateRunsItsOwnCommandAndLogsItsOutput()
        {
            using (var runner = NewRunner("dead-out", "full-out", "alive-out"))
            {
                var watcher = NewWatcher(1, runner.OnStateChanged);
                var lines = LinesWrittenDuring(() =>
                {
                    Call(watcher, "ChangeState", State.Dead);
                    Call(watcher, "ChangeState", State.Full);
                    Call(watcher, "ChangeState", State.Alive);
                });
                watcher.Dispose();

                var meaningful = lines.Where(line => !line.EndsWith(" - External: ")).Select(line => line.Substring(line.IndexOf(" - ") + 3));
                Assert.Equal(
                    new[]
                    {
                        "Changing state to Dead", "External: dead-out",
                        "Changing state to Full", "External: full-out",
                        "Changing state to Alive", "External: alive-out",
                    },
                    meaningful.ToArray());
            }
        }

        [Fact]
        public void SameStateAgainOrNoStateRunsNothing()
        {
            using (var runner = NewRunner("dead-out", "full-out", "alive-out"))
            {
                var watcher = NewWatcher(1, runner.OnStateChanged);
                var lines = LinesWrittenDuring(() =>
                {
                    Call(watcher, "ChangeState", State.Dead);
                    Call(watcher, "ChangeState", State.Dead);
                    runner.OnStateChanged(State.NoState);
                });
                watcher.Dispose();

                Assert.Single(lines, line => line.EndsWith("Changing state to Dead"));
                Assert.Single(lines, line => line.EndsWith("External: dead-out"));
                Assert.DoesNotContain(lines, line => line.Contains("NoState"));
            }
        }

        [Fact]
        public void LogPastOneMegabyteMovesToOldAndStartsAfresh()
        {
            // About 1.5 MB of command output: one rotation part way through.
            using (var runner = new ExternalRunner(
                "/bin/sh", "-c \"yes 0123456789012345678901234567890123456789 | head -n 20000\"",
                "/bin/echo", "", "/bin/echo", "", NewEventLog()))
            {
                runner.OnStateChanged(State.Dead);

                var old = new FileInfo(LogPath + ".old");
                Assert.True(old.Exists);
                Assert.True(old.Length > 1024 * 1024);
                Assert.True(new FileInfo(LogPath).Length < 1024 * 1024);
                Assert.EndsWith("External: ", ReadLog(LogPath).TrimEnd('\r', '\n'));
            }
        }

        [Fact]
        public void ACommandThatCannotStartIsLoggedAndTheNextChangeStillRuns()
        {
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var runner = new ExternalRunner(missing, "", "/bin/echo", "full-out", "/bin/echo", "", NewEventLog()))
            {
                var lines = LinesWrittenDuring(() =>
                {
                    runner.OnStateChanged(State.Dead);
                    runner.OnStateChanged(State.Full);
                });

                Assert.Single(lines, line => line.Contains("Failed starting " + missing));
                Assert.Single(lines, line => line.EndsWith("External: full-out"));
            }
        }

        [Fact]
        public void PortCountsAsListeningOnlyWhileASocketListensOnIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var watcher = NewWatcher(port, state => { });
            try
            {
                Assert.True((bool)Call(watcher, "CheckListening"));
            }
            finally
            {
                listener.Stop();
            }
            Assert.False((bool)Call(watcher, "CheckListening"));
            watcher.Dispose();
        }
    }
}
