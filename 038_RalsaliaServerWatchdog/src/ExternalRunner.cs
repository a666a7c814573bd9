/*
 * Runs a configured external command whenever the watched state changes, and keeps a size-capped
 * text log of those events. The constructor stores one command and argument pair for each of the
 * Dead, Full and Alive states and opens the log. OnStateChanged picks the pair for the new state
 * and records the change in the event log and the file. It then starts the command and blocks
 * until it exits, copying each line of its standard output into the log. Past one megabyte the log
 * is renamed to a .old file and a fresh one is opened.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Ralsalia.Server.Watchdog
{
    internal class ExternalRunner : IDisposable
    {
        /// <summary>
        /// Rotation threshold: 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private const long Megabytes = 1024 * 1024;

        /// <summary>
        /// Both log handles are replaced on every rotation, so they are not readonly; the writer
        /// wraps this stream.
        /// </summary>
        private FileStream logStream;
        private StreamWriter logWriter;
        private readonly String onDeadCommand;
        private readonly String onDeadArgs;
        private readonly String onFullCommand;
        private readonly String onFullArgs;
        private readonly String onAliveCommand;
        private readonly String onAliveArgs;
        private readonly EventLog eventLog;

        public ExternalRunner(
            String onDeadCommand,
            String onDeadArgs,
            String onFullCommand,
            String onFullArgs,
            String onAliveCommand,
            String onAliveArgs,
            EventLog eventLog)
        {
            this.onDeadCommand = onDeadCommand;
            this.onDeadArgs = onDeadArgs;
            this.onFullCommand = onFullCommand;
            this.onFullArgs = onFullArgs;
            this.onAliveCommand = onAliveCommand;
            this.onAliveArgs = onAliveArgs;
            this.eventLog = eventLog;

            // The log must be open before any state change arrives, since OnStateChanged writes to
            // it for every handled state.
            this.PrepareLogStream();
        }

        private void PrepareLogStream()
        {
            var path = GetLogFilePath();
            // Creates any missing folders in the chain and does nothing when they already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Append keeps earlier entries across service restarts; FileShare.Read lets other
            // programs read the log while it is held open for writing.
            this.logStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            this.logWriter = new StreamWriter(this.logStream);
        }

        private static string GetLogFilePath()
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The log lives under the machine-wide application data folder rather than a per-user
            // profile.
            return Path.Combine(commonAppData, "Ralsalia Mirage\\Watchdog\\Watchdog.log");
        }

        /// <summary>
        /// Reached through the watcher's callback after a state change; runs on that caller's
        /// thread and does not return until the started command has exited.
        /// </summary>
        public void OnStateChanged(State newState)
        {
            string command;
            string args;

            switch (newState)
            {
                case State.Dead:
                    {
                        command = this.onDeadCommand;
                        args = this.onDeadArgs;
                        break;
                    }
                case State.Full:
                    {
                        command = this.onFullCommand;
                        args = this.onFullArgs;
                        break;
                    }
                case State.Alive:
                    {
                        command = this.onAliveCommand;
                        args = this.onAliveArgs;
                        break;
                    }
                // NoState, or any other value, has no command and is not even logged.
                default:
                    {
                        return;
                    }
            }

            var stateString = string.Format("Changing state to {0}", newState);
            this.eventLog.WriteEntry(stateString, EventLogEntryType.Information);
            this.WriteToLog(stateString);

            // An empty or null command means the state change is only logged, not acted on.
            if (string.IsNullOrEmpty(command))
            {
                return;
            }

            var startInfo = new ProcessStartInfo(command, args);
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = false;
            // Redirecting output requires UseShellExecute to be false, so the command is started
            // directly as an executable rather than through the shell.
            startInfo.UseShellExecute = false;
            using (var process = new Process())
            {
                process.StartInfo = startInfo;
                // Each output line arrives on a thread-pool thread and goes through the
                // two-argument WriteToLog overload.
                process.OutputDataReceived += this.WriteToLog;
                try
                {
                    process.Start();
                }
                catch (Win32Exception e)
                {
                    // A command that cannot be started is logged; the tick goes on.
                    var failedString = string.Format("Failed starting {0}: {1}", command, e.Message);
                    this.eventLog.WriteEntry(failedString, EventLogEntryType.Error);
                    this.WriteToLog(failedString);
                    return;
                }
                // Output lines are read asynchronously and logged as they arrive; standard error
                // is not redirected.
                process.BeginOutputReadLine();

                // The process object is disposed only after the command exits, when the using
                // block ends.
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Handler for redirected output; e.Data is null on the final end-of-stream event and then
        /// formats as an empty string.
        /// </summary>
        private void WriteToLog(Object sender, DataReceivedEventArgs e)
        {
            this.WriteToLog(string.Format("External: {0}", e.Data));
        }

        /// <summary>
        /// Each line is flushed at once so the file stays current even if the process ends
        /// abruptly; the timestamp is local time in the current culture's format.
        /// </summary>
        private void WriteToLog(string line)
        {
            this.logWriter.WriteLine("{0} - {1}", DateTime.Now, line);
            this.logWriter.Flush();

            // Checked after the write, so the file can pass one megabyte by up to one line before
            // it rotates.
            if (this.logStream.Length > Megabytes)
            {
                // The handles must be closed before the file can be moved.
                this.CleanupLogStreams();
                var path = GetLogFilePath();
                // Only one previous generation is kept: the existing .old file is deleted
                // (File.Delete does nothing if it is absent), the current log takes its name, and
                // a new empty log is opened.
                File.Delete(path + ".old");
                File.Move(path, path + ".old");
                this.PrepareLogStream();
            }
        }

        private void CleanupLogStreams()
        {
            // Disposing the writer also closes the underlying stream; the second Dispose on the
            // stream then has no effect.
            this.logWriter.Dispose();
            this.logStream.Dispose();
        }

        public void Dispose()
        {
            this.CleanupLogStreams();
        }
    }
}
