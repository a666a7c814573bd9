/*
 * Starts a command as a suspended child process, announces its process ID over a hint pipe before
 * it runs, waits for it to exit and returns its exit code. Go runs the steps in a fixed order:
 * connect the pipe, create the suspended process, announce the PID, resume the main thread, wait,
 * then announce -1. The handles and PID are fields set by CreateSuspendedProcess and read by every
 * later step, so each instance serves one launch only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class OfflineSkirt
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OfflineSkirt));

        private readonly IWin32Api win32Api = T.Self.GetWin32Api();
        private readonly string commandLine;
        /// <summary>
        /// Assigned by the using in Go and disposed when that block ends; StartPassthrough and
        /// FinishPassthough use it only inside the block.
        /// </summary>
        private IHintPipe hintPipe;
        private IntPtr hProcess;
        private IntPtr hThread;
        private int pid;

        private OfflineSkirt(string command, List<string> args)
        {
            commandLine = BuildCommandLine(command, args);
        }

        public static int Launch(string command, List<string> args)
        {
            return new OfflineSkirt(command, args).Go();
        }

        private int Go()
        {
            int returnValue;

            logger.InfoFormat("Running {0}", commandLine);

            try
            {
                using(hintPipe = T.Self.CreateHintPipe())
                {
                    hintPipe.Connect("\\MirageNewHintPort");
                    CreateSuspendedProcess();
                    try
                    {
                        StartPassthrough();
                    }
                    catch
                    {
                        // Announcing the PID failed while the child was still suspended, so it is
                        // killed here, since nothing would resume it; the exception is then
                        // rethrown.
                        using(var child = System.Diagnostics.Process.GetProcessById(pid))
                        {
                            child.Kill();
                        }
                        throw;
                    }
                    try
                    {
                        ResumeProcess();
                        WaitForProcess();
                    }
                    finally
                    {
                        // The -1 announcement runs even if resuming or waiting throws, so the
                        // other end of the pipe learns the passthrough has ended before the pipe
                        // is disposed.
                        FinishPassthough();
                    }
                }

                // Reached only after the wait returned WAIT_OBJECT_0, so the child has exited and
                // its exit code is final.
                returnValue = GetProcessRetVal();
                logger.InfoFormat("Return value {0}", returnValue);
            }
            finally
            {
                // The handles are closed on every path, including after an exception.
                CloseHandles();
            }
            return returnValue;
        }

        /// <summary>
        /// The command itself stays unquoted; example: command app.exe with arguments a b and x
        /// gives app.exe "a b" "x", and an empty list leaves a trailing space.
        /// </summary>
        private string BuildCommandLine(string commandLine, List<string> args)
        {
            // Each argument is quoted, so one that contains a space reaches the child whole.
            return string.Format("{0} {1}", commandLine, string.Join(" ", args.ConvertAll(QuoteArgument).ToArray()));
        }

        /// <summary>
        /// Uses Windows command-line quoting: backslashes before a quote are doubled and the quote
        /// is escaped, and trailing backslashes are doubled so they do not escape the closing quote.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            // Example: a\"b, whose quote follows one backslash, becomes a\\\"b.
            var escaped = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
            // Example: dir\ becomes dir\\, which then quotes to "dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        private void StartPassthrough()
        {
            hintPipe.AnnounceTertiaryPid(pid);
        }

        private void FinishPassthough()
        {
            hintPipe.AnnounceTertiaryPid(-1);
        }

        private void ResumeProcess()
        {
            // ResumeThread reports failure as uint.MaxValue; the parameterless Win32Exception
            // picks up the last Win32 error.
            if(win32Api.ResumeThread(hThread) == uint.MaxValue)
            {
                throw new Win32Exception();
            }
        }

        private void WaitForProcess()
        {
            var ret = win32Api.WaitForSingleObject(hProcess, Win32Defs.INFINITE);
            // Any result other than WAIT_OBJECT_0 throws, so GetProcessRetVal is not reached.
            if(ret != Win32Defs.WAIT_OBJECT_0)
            {
                throw new Win32Exception();
            }
        }

        private void CreateSuspendedProcess()
        {
            var lpApplicationName = (string)null;
            var lpProcessAttributes = IntPtr.Zero;
            var lpThreadAttributes = IntPtr.Zero;
            var lpEnvironment = IntPtr.Zero;
            var si = new Win32Defs.STARTUPINFO();
            
            si.cb = Marshal.SizeOf(si);
            Win32Defs.PROCESS_INFORMATION pi;
            // With no application name, CreateProcess takes the executable from the start of
            // commandLine.
            bool opened = win32Api.CreateProcess(
                lpApplicationName,
                commandLine,
                lpProcessAttributes,
                lpThreadAttributes,
                false,  // do not inherit handles
                Win32Defs.CREATE_SUSPENDED,
                lpEnvironment,
                null,  // current dir
                ref si,
                out pi);

            if(!opened)
            {
                throw new Win32Exception();
            }

            hProcess = pi.hProcess;
            hThread = pi.hThread;
            pid = pi.dwProcessId;
        }

        private int GetProcessRetVal()
        {
            uint ret;
            bool b = win32Api.GetExitCodeProcess(hProcess, out ret);
            if(!b)
            {
                throw new Win32Exception();
            }

            // Exit codes above int.MaxValue wrap to negative values in an unchecked context; for
            // example, 4294967295 becomes -1.
            return (int)ret;
        }

        private void CloseHandles()
        {
            // If CreateProcess failed, both handles are still zero when they are closed here.
            win32Api.CloseHandle(hThread);
            win32Api.CloseHandle(hProcess);
        }
    }
}
