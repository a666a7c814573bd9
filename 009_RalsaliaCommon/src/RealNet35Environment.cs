using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// IEnvironment over this process's System.Environment.
    /// </summary>
    public class RealNet35Environment : IEnvironment
    {
        public string CommandLine { get { return Environment.CommandLine; } }
        public string CurrentDirectory { get { return Environment.CurrentDirectory; } }
        public int ExitCode { get { return Environment.ExitCode; } }
        public bool HasShutdownStarted { get { return Environment.HasShutdownStarted; } }
        public bool Is64BitOperatingSystem { get { return Environment.Is64BitOperatingSystem; } }
        public bool Is64BitProcess { get { return Environment.Is64BitProcess; } }
        public string MachineName { get { return Environment.MachineName; } }
        public string NewLine { get { return Environment.NewLine; } }
        public OperatingSystem OSVersion { get { return Environment.OSVersion; } }
        public int ProcessorCount { get { return Environment.ProcessorCount; } }
        public string StackTrace { get { return Environment.StackTrace; } }
        public string SystemDirectory { get { return Environment.SystemDirectory; } }
        public int SystemPageSize { get { return Environment.SystemPageSize; } }
        public int TickCount { get { return Environment.TickCount; } }
        public string UserDomainName { get { return Environment.UserDomainName; } }
        public bool UserInteractive { get { return Environment.UserInteractive; } }
        public string UserName { get { return Environment.UserName; } }
        public Version Version { get { return Environment.Version; } }
        public long WorkingSet { get { return Environment.WorkingSet; } }
    }
}
