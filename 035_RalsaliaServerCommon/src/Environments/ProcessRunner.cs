using System;
using System.Diagnostics;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Common.Io
{
    /// <summary>
    /// Runs a program of the machine without a window and waits for it; one still running after
    /// the timeout is killed and reported with exit code -1.
    /// </summary>
    public class ProcessRunner : IProcessRunner
    {
        public int Run(string fileName, string arguments, TimeSpan timeout)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (process.WaitForExit((int)Math.Min(timeout.TotalMilliseconds, int.MaxValue)))
                {
                    return process.ExitCode;
                }
                process.Kill();
                return -1;
            }
        }
    }
}
