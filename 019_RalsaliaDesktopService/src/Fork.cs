using System;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Runs a program and waits for it to quit or for the timeout to pass. Each call returns true
    /// when the timeout passed first.
    /// </summary>
    public static class Fork
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Fork));

        public static bool ShellExecuteTillQuit(string path, string args, TimeSpan timeout, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(path, args) { UseShellExecute = true };
            using (var process = Process.Start(startInfo))
            {
                bool timedOut = !process.WaitForExit((int)timeout.TotalMilliseconds);
                exitCode = timedOut ? -1 : process.ExitCode;
                return timedOut;
            }
        }

        /// <summary>
        /// Runs the program as startInfo describes it.
        /// </summary>
        public static bool ExecuteTillQuit(ProcessStartInfo startInfo, TimeSpan timeout, out int exitCode)
        {
            using (var process = Process.Start(startInfo))
            {
                bool timedOut = !process.WaitForExit((int)timeout.TotalMilliseconds);
                exitCode = timedOut ? -1 : process.ExitCode;
                return timedOut;
            }
        }

        /// <summary>
        /// Calls pollAction every pollInterval while the program runs.
        /// </summary>
        public static bool ShellExecuteTillQuitWithPoll(string path, string args, TimeSpan timeout,
            Action pollAction, TimeSpan pollInterval, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(path, args) { UseShellExecute = true };
            DateTime deadline = DateTime.UtcNow + timeout;
            using (var process = Process.Start(startInfo))
            {
                while (!process.WaitForExit((int)Math.Max(0, Math.Min(pollInterval.TotalMilliseconds, (deadline - DateTime.UtcNow).TotalMilliseconds))))
                {
                    if (DateTime.UtcNow >= deadline)
                    {
                        exitCode = -1;
                        return true;
                    }
                    pollAction();
                }
                exitCode = process.ExitCode;
                return false;
            }
        }

        /// <summary>
        /// A volatile run flag named by shouldRunKey must be set for the program to run, and is
        /// cleared once it has run; a null key runs it unconditionally. Failures are logged as
        /// events under majorCode; with killOnQuit a program still running at the timeout is killed.
        /// </summary>
        public static bool ShellExecuteTillQuit(string shouldRunKey, EventCodes.MajorCode majorCode,
            string path, string args, TimeSpan timeout, bool killOnQuit)
        {
            var volatileConfiguration = T.Self.GetVolatileConfiguration();
            if (shouldRunKey != null && !volatileConfiguration.GetBoolValue(shouldRunKey, false))
            {
                logger.InfoFormat("ShellExecuteTillQuit: {0} is not set, {1} is not run", shouldRunKey, path);
                return false;
            }

            bool timedOut = false;
            try
            {
                var startInfo = new ProcessStartInfo(path, args) { UseShellExecute = true };
                using (var process = Process.Start(startInfo))
                {
                    timedOut = !process.WaitForExit((int)timeout.TotalMilliseconds);
                    if (timedOut)
                    {
                        Log(majorCode, EventCodes.MinorCode.FAILED_TO_EXECUTE_PROCESS_TIMEOUT_OCCURED,
                            String.Format("{0} did not quit within {1}", path, timeout));
                        if (killOnQuit)
                        {
                            process.Kill();
                        }
                    }
                    else if (process.ExitCode != 0)
                    {
                        Log(majorCode, EventCodes.MinorCode.FAILED_TO_EXECUTE_PROCESS_RETURNED_ERROR_CODE,
                            String.Format("{0} returned {1}", path, process.ExitCode));
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(String.Format("ShellExecuteTillQuit: running {0} failed", path), e);
                Log(majorCode, EventCodes.MinorCode.FAILED_TO_EXECUTE_PROCESS_UNEXPECTED_EXCEPTION, e.Message);
            }

            if (shouldRunKey != null)
            {
                volatileConfiguration.DeleteValue(shouldRunKey);
            }
            return timedOut;
        }

        public static bool ExecuteTillQuitWithOutput(string path, string args, TimeSpan timeout, out int exitCode, out string output)
        {
            var startInfo = new ProcessStartInfo(path, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                var reading = process.StandardOutput.ReadToEndAsync();
                bool timedOut = !process.WaitForExit((int)timeout.TotalMilliseconds);
                exitCode = timedOut ? -1 : process.ExitCode;
                output = timedOut ? String.Empty : reading.Result;
                return timedOut;
            }
        }

        private static void Log(EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message)
        {
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning, majorCode, minorCode, message);
        }
    }
}
