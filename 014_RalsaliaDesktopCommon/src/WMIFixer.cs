/*
 * Repairs the local WMI repository when a query fails with an initialization failure, escalating
 * one step per failure. The first failure after a success runs an OS-specific basic repair. The
 * next runs a full rebuild: it stops the winmgmt service, moves the repository aside, restarts the
 * service and repairs again. Later failures get no fix until NotifySuccessfulWMIQuery resets the
 * state, and callers re-run their query when FixIfPossible returns true. Repair errors are logged
 * and swallowed, so true means a step was attempted, not that it worked.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class WMIFixer : IWMIFixer
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (WMIFixer));

        private readonly IWin32FileSystem fileSystem;
        private readonly string wbemPath;
        private readonly string wbemBackupPath;

        private enum RepairState
        {
            RepositoryIsOk,
            BasicRepairExecuted,
            FullRebuildExecuted
        }

        /// <summary>
        /// Starts at RepositoryIsOk, the first enum value, so a fresh fixer begins with a basic
        /// repair.
        /// </summary>
        private RepairState repairState;

        /// <summary>
        /// Native export called with no arguments; used as the repair step on XP.
        /// </summary>
        [DllImport("wbemupgd.dll", EntryPoint = "UpgradeRepository")]
        public static extern void Wbemupgd_UpgradeRepository();

        public WMIFixer()
        {
            fileSystem = T.Self.GetWin32FileSystem();
            wbemPath = WbemRepositoryPath();
            wbemBackupPath = WbemRepositoryBackupPath();
        }

        public void NotifySuccessfulWMIQuery()
        {
            // Resetting here lets a later failure start again from the basic repair instead of
            // getting no fix.
            repairState = RepairState.RepositoryIsOk;
        }
        
        public bool FixIfPossible(ManagementException exception)
        {
            if(!IsSupportedException(exception))
            {
                logger.DebugFormat("The following ManagementException doesn't trigger WMI fix: {0}", exception.Message);
                return false;
            }

            logger.DebugFormat("Last repair state: {0}", repairState);
            // Example: two failures in a row give a basic repair, then a full rebuild. A third
            // returns false, and WMIProperty then raises it as WMIQueryException.
            switch(repairState)
            {
                case RepairState.RepositoryIsOk:
                    BasicRepair();
                    repairState = RepairState.BasicRepairExecuted;
                    return true;
                case RepairState.BasicRepairExecuted:
                    FullRebuild();
                    repairState = RepairState.FullRebuildExecuted;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// If stopping the service fails, StopWmiService rethrows and the catch below skips the
        /// move, restart and second repair.
        /// </summary>
        private void FullRebuild()
        {
            try
            {
                StopWmiService();
                RemoveWbemRepository();
                StartWmiService();
                BasicRepair();
            }
            catch(Exception e)
            {
                logger.WarnFormat("FullRebuild exception: {0}", e.Message);
            }
        }

        private bool IsSupportedException(ManagementException exception)
        {
            return exception.ErrorCode == ManagementStatus.InitializationFailure;
        }

        private void BasicRepair()
        {
            try
            {
                logger.TraceFormat("FixWMI Executing the fix according to the OS");

                if(IsWinXp())
                {
                    RunWmiFixForXp();
                }
                else
                {
                    RunWmiFixForWin7();
                }
            }
            catch(Exception e)
            {
                logger.WarnFormat("BasicRepair failed: {0}", e.Message);
            }
        }

        private void RunWmiFixForWin7()
        {
            int exitCode;
            // The timeout result and exit code are only logged; an unsuccessful run does not throw
            // here.
            var quitted = T.Self.ShellExecuteTillQuit(
                Constants.WMIFixCommandWin7.Key,
                Constants.WMIFixCommandWin7.Value,
                Constants.WMIFixTimeout,
                out exitCode);

            logger.DebugFormat("FixWMI Executed {0}{1}, timeout reached: {2}, exitcode: {3}",
                               Constants.WMIFixCommandWin7.Key,
                               Constants.WMIFixCommandWin7.Value,
                               quitted,
                               exitCode);
        }

        private void RunWmiFixForXp()
        {
            var quitted = T.Self.RunTillQuit(Wbemupgd_UpgradeRepository, Constants.WMIFixTimeout);
            logger.DebugFormat("FixWMI Executed wbemupgd.dll UpgradeRepository(), timeout reached: {0}", quitted);
        }

        private static bool IsWinXp()
        {
            return OsVersionUtils.IsXp(T.Self.GetOsVersion());
        }

        private void StartWmiService()
        {
            logger.TraceFormat("FixWMI Starting {0} service", "winmgmt");
            T.Self.StartService("winmgmt");
        }

        private void RemoveWbemRepository()
        {
            try
            {
                // The old backup is deleted first so the move has a free destination; a failure in
                // either step is logged and the rebuild still restarts the service.
                RemoveBackupDirectory();
                MoveRepositoryToBackup();
            }
            catch(Exception e)
            {
                logger.WarnFormat("FixWMI Move file failed: {0}", e.Message);
            }
        }

        private void MoveRepositoryToBackup()
        {
            logger.TraceFormat("FixWMI Moving {0} to {1}", wbemPath, wbemBackupPath);
            fileSystem.MoveFile(wbemPath, wbemBackupPath);
        }

        private void RemoveBackupDirectory()
        {
            logger.TraceFormat("FixWMI Evicting {0} directory", wbemBackupPath);
            T.Self.RecursiveDirectoryDelete(wbemBackupPath);
        }

        private static string WbemRepositoryPath()
        {
            return PathUtils.FullPath(SystemFolders.GetSystemDirectory(), "wbem\\repository");
        }

        private static string WbemRepositoryBackupPath()
        {
            return PathUtils.FullPath(SystemFolders.GetSystemDirectory(), "wbem\\repository.mirage.backup");
        }

        private void StopWmiService()
        {
            try
            {
                logger.TraceFormat("FixWMI Stopping {0} service", "winmgmt");
                T.Self.StopService("winmgmt");
            }
            catch(Exception e)
            {
                // Rethrown so FullRebuild abandons the rebuild rather than moving the repository
                // of a service it failed to stop.
                logger.WarnFormat("FixWMI Failed stopping {0} service: {1}, attempting to restart",
                                  "winmgmt", e.Message);
                throw;
            }
        }
    }
}
