using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ralsalia.Common.DesktopConfiguration;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Finds running processes: lsass, and the processes whose image path is in the streaming safe
    /// or fail list of the configuration.
    /// </summary>
    public static class ProcessInformation
    {
        public static int GetLsassProcessId()
        {
            var processes = Process.GetProcessesByName("lsass");
            return processes.Length > 0 ? processes[0].Id : 0;
        }

        public static List<uint> GetStreamingSafePids()
        {
            return PidsOf(ConfigurationKeys.StreamingSafeList);
        }

        public static List<uint> GetStreamingFailPids()
        {
            return PidsOf(ConfigurationKeys.StreamingFailList);
        }

        private static List<uint> PidsOf(string listKey)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in T.Self.GetConfiguration().GetConfigMultiString(listKey))
            {
                paths.Add(Environment.ExpandEnvironmentVariables(path));
            }

            var pids = new List<uint>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (paths.Contains(process.MainModule.FileName))
                    {
                        pids.Add((uint)process.Id);
                    }
                }
                catch (Exception)
                {
                    // Processes of other sessions or already gone have no readable image path.
                }
            }
            return pids;
        }
    }
}
