using System;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    public class RealProcess : IProcess
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RealProcess));
        private readonly Process process;

        public RealProcess(Process process)
        {
            this.process = process;
        }

        public void WaitForExit()
        {
            process.WaitForExit();
        }

        /// <summary>
        /// The standard output, for a process started with it redirected.
        /// </summary>
        public string WaitForExitWithOutput()
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public int ExitCode
        {
            get { return process.ExitCode; }
        }

        public int Id
        {
            get { return process.Id; }
        }

        public string FileName
        {
            get { return process.StartInfo.FileName; }
        }

        public string Arguments
        {
            get { return process.StartInfo.Arguments; }
        }

        public void SafeKill()
        {
            try
            {
                process.Kill();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to kill process {0}: {1}", FileName, e.Message);
            }
        }
    }
}
