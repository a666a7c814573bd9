using System;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Runs another program of the machine and waits for it, as the system report collection
    /// does.
    /// </summary>
    public interface IProcessRunner
    {
        /// <summary>
        /// The program's exit code; a program still running after the timeout is killed.
        /// </summary>
        int Run(string fileName, string arguments, TimeSpan timeout);
    }
}
