/*
 * Clears leftover Windows Update state, but only when the pendingBootValidationsEnabled setting is
 * on. A pass first stops the TrustedInstaller processes and the wuauserv service. It then deletes
 * a fixed list of registry keys, then a file and a directory under the Windows directory, and
 * finally the updateexevolatile subkeys under the Updates key and the PendingFileRenameOperations
 * value. Each single deletion runs inside Safe, which logs any exception at debug level and moves
 * on, so one failure does not stop the rest of the pass. The caller gets no result or error back.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Cleanup lingering files for Windows update.
    /// The implementation of what actually to clean up is very naive, but serves our purposes well:
    /// An explicit list which taught by experience.
    /// </summary>
    public class WindowsUpdateCleaner
    {
        /// <summary>
        /// Static, so it is shared by every instance created through Clean.
        /// </summary>
        readonly static ILogger logger = LogFactory.GetLogger(typeof (WindowsUpdateCleaner));

        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE by OpenUpdatesKey, and also used as the prefix for the
        /// subkey paths deleted below.
        /// </summary>
        private const string UpdatesRegistryLocation = @"SOFTWARE\Microsoft\Updates";

        /// <summary>
        /// The 3 lists below represent lingering files resulting from the Windows update installation 
        /// process (see IssueReference2929).
        /// The entries are relative paths
        /// </summary>
        public static readonly string[] CleanupFilesForPendingWindowsUpdates = new[]
                                                                         {
                                                                             "\\winsxs\\pending.xml"
                                                                         };

        /// <summary>
        /// Each entry is joined to the Windows directory and deleted together with everything
        /// beneath it.
        /// </summary>
        public static readonly string[] CleanupDirectoriesForPendingWindowsUpdates = new[]
                                                                            {
                                                                                @"SoftwareDistribution"
                                                                            };

        /// <summary>
        /// Each entry is passed unchanged to NukeRegistryKey, in list order, inside its own Safe
        /// call.
        /// </summary>
        public static readonly string[] CleanupRegistryForPendingWindowsUpdates = new[]
                                                                           {
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\PackagesPending",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\packages",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\SessionsPending",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\DriverOperations",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\UAS",
                                                                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Reporting\RebootWatch",
                                                                               //This should be caught by RebootPending, but just to be safe, handle explicitly:
                                                                               @"Schema"
                                                                           };

        /// <summary>
        /// Builds a throwaway instance for a single pass; the instance holds no state of its own.
        /// </summary>
        public static void Clean()
        {
            new WindowsUpdateCleaner().Go();
        }

        public WindowsUpdateCleaner()
        {
        }

        void Go()
        {
            // With the setting off, nothing is stopped or deleted.
            if (!IsVerifyPendingBootEnabled())
            {
                return;
            }
            // The processes and the service are stopped before any deletion. The deletions run
            // even if stopping fails, because both stop helpers catch their own exceptions.
            StopProcesses();
            CleanupRegistryForPendingUpdates();
            CleanupFilesForPendingUpdates();
            CleanupDirectoriesForPendingUpdates();
            // These two are wrapped at the call site. DeleteMicrosoftUpdateSubKeys also wraps each
            // subkey deletion, so opening the key can fail on its own without affecting the next
            // step.
            Safe(DeleteMicrosoftUpdateSubKeys);
            Safe(DeletePendingRenameOperations);
        }

        private bool IsVerifyPendingBootEnabled() {
            return T.Self.GetConfiguration().GetConfigBool("pendingBootValidationsEnabled");
        }

        private void StopProcesses() {
            // Every process with this name is killed; if the lookup throws, the list is empty and
            // nothing is killed.
            SafeKillProcesses("TrustedInstaller");
            SafeStopService("wuauserv");
        }

        private void SafeKillProcesses(string processName) {
            var processes = SafeGetProcessesByName(processName);
            foreach (var process in processes) {
                process.SafeKill();
            }
        }

        private IEnumerable<IProcess> SafeGetProcessesByName(string processName) {
            try {
                var processes = T.Self.GetProcessesByName(processName);
                logger.TraceFormat("SafeGetProcessesByName found {0} running processes with name {1}", processes.Length, processName);
                return processes;
            } catch (Exception e) {
                logger.DebugFormat("SafeGetProcessesByName caught exception: {0}", e.Message);
            }
            // Reached only after an exception, so the caller's loop runs zero times instead of
            // failing.
            return new IProcess[]{};
        }

        void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Only the delegate's method name and the exception message are logged, at debug
                // level, so these failures appear only when debug logging is on.
                logger.DebugFormat("Clean Could not accomplish operation: {0}: {1}", action.Method.Name, e.Message);
            }
        }

        void SafeStopService(string serviceName)
        {
            // Just to be safe, stop the Windows Update Service:
            try
            {
                T.Self.StopService(serviceName);
            }
            catch (Exception e)
            {
                // This is often normative.
                logger.DebugFormat("StopService {0} failed: {1}", serviceName, e.Message);
            }
        }

        void DeletePendingRenameOperations()
        {
            logger.Debug("Clean Removing pending rename operations value");
            // Only this one value under the Session Manager key is removed; the key itself stays.
            T.Self.NukeRegistryValue(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations");
        }

        void CleanupFilesForPendingUpdates()
        {
            foreach (var path in CleanupFilesForPendingWindowsUpdates)
            {
                // Each path gets its own Safe call, so a file that cannot be removed does not stop
                // the loop.
                var fullPath = PathUtils.FullPath(SystemFolders.GetWindowsDirectory(), path);
                Safe(() => NukePath(fullPath));
            }
        }

        void CleanupDirectoriesForPendingUpdates()
        {
            foreach (var path in CleanupDirectoriesForPendingWindowsUpdates)
            {
                var fullPath = PathUtils.FullPath(SystemFolders.GetWindowsDirectory(), path);
                Safe(() => NukeDir(fullPath));
            }
        }

        void NukeDir(string fullPath)
        {
            logger.DebugFormat("Clean Removing directory: {0}", fullPath);
            // Removes the whole tree, not just the top-level directory.
            T.Self.RecursiveDirectoryDelete(fullPath);
        }

        void NukePath(string fullPath)
        {
            logger.DebugFormat("Clean Removing file: {0}", fullPath);
            T.Self.NukePath(fullPath);
        }

        void CleanupRegistryForPendingUpdates()
        {
            foreach (var key in CleanupRegistryForPendingWindowsUpdates)
            {
                // One failing key is logged and skipped, and the loop continues with the next
                // entry.
                Safe(() => NukeRegistryKey(key));
            }
        }

        void NukeRegistryKey(string key)
        {
            logger.DebugFormat("Clean Removing registry key: {0}", key);
            T.Self.NukeRegistryKey(key);
        }

        /// <summary>
        /// Remove the appropriate Microsoft\Update subkeys according to Microsoft:
        /// http://windowsupdate.microsoft.com/en-us/helpkbarticle.mspx?helpid=910345&assemblyid=7584268&scenarioid=902844&pagedisplayname=FAQ&locale=en-US
        /// </summary>
        void DeleteMicrosoftUpdateSubKeys()
        {
            logger.DebugFormat("Clean Removing Microsoft\\Update subkeys");
            // A null key is allowed in a using block; Dispose is then skipped, and the missing key
            // is logged below.
            using (var microsoftUpdatesKey = OpenUpdatesKey())
            {
                if (microsoftUpdatesKey == null)
                {
                    logger.DebugFormat("Clean The Microsoft updates key is missing: {0}", UpdatesRegistryLocation);
                    return;
                }

                // The names are read once, before any deletion, so removing subkeys does not
                // change the list being iterated.
                var subkeys = microsoftUpdatesKey.GetSubKeyNames();
                foreach (var subkey in subkeys)
                {
                    SafeDeleteUpdateSubkeyIfNeeded(subkey);
                }
            }
        }

        void SafeDeleteUpdateSubkeyIfNeeded(string subkey)
        {
            // The prefix match ignores case, so "UpdateExeVolatile" and "updateexevolatile2" both
            // match, while any other subkey is left alone.
            if (!subkey.StartsWith("updateexevolatile", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The full path is built from the same base location that OpenUpdatesKey opened, and
            // the key is deleted through the same helper used for the fixed list.
            var fullKeyPath = PathUtils.FullPath(UpdatesRegistryLocation, subkey);
            logger.DebugFormat("Clean Removing registry key: {0}", fullKeyPath);
            Safe(() => NukeRegistryKey(fullKeyPath));
        }

        INativeKey OpenUpdatesKey()
        {
            // Opened with full access; the caller treats a null result as a missing key.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, UpdatesRegistryLocation, Win32Defs.RegSAM.AllAccess);
        }
    }
}
