using System;
using System.Runtime.InteropServices;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Installs WinRE on a reference machine before upload, then after deployment retries the
    /// install at startup a configured number of times.
    /// </summary>
    public class WinReShim : IOnPrepareUpload, IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WinReShim));

        [DllImport(@"reagent.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern Boolean WinReInstall(IntPtr alwaysZero1, IntPtr alwaysZero2);

        [DllImport(@"reagent.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern Boolean WinReUnInstall();

        private const string WIN_RE_INSTALL_ATTEMPTS_KEY_NAME = "RemainingInstallWinReAttempts";

        public void OnStartup(IStartupReport startupReport)
        {
            var winReInstallAttempts = GetRemainingInstallAttempts();
            // Zero or a missing value means no attempts are left.
            if (winReInstallAttempts <= 0)
            {
                return;
            }
            // The count is decreased before the attempt, so the attempt that brings it to zero is
            // logged as the last one. For example, 3 gives attempts at 2, 1 and 0.
            winReInstallAttempts--;
            SafeMoveRecoveryFileToRecoveryPartition(winReInstallAttempts == 0);
            // The remaining count is saved whether or not the install succeeded, so each startup
            // uses up one attempt.
            SetRemainingInstallAttempts(T.Self.GetVolatileConfiguration(), winReInstallAttempts);
        }

        private static int GetRemainingInstallAttempts()
        {
            return T.Self.GetVolatileConfiguration().GetInt32Value(WIN_RE_INSTALL_ATTEMPTS_KEY_NAME, 0);
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (commitParameters.Operation != CommitOperation.Migration)
            {
                return;
            }
            // Only Vista and later targets get the attempt counter.
            if (IsIrrelevantFutureOs(commitParameters.LoadedMergedSoftwareHive))
            {
                return;
            }
            ConfigureInstallAttemptsInFutureHive(commitParameters);
        }

        private static void ConfigureInstallAttemptsInFutureHive(CommitParameters commitParameters)
        {
            var winReInstallAttempts = T.Self.GetConfiguration().GetConfigInt("winReInstallAttempts");
            // Written into the merged software hive, so the deployed system reads it at its own
            // startup.
            using (var volatileConfiguration = T.Self.CreateVolatileConfiguration(commitParameters.LoadedMergedSoftwareHive))
            {
                //Even when winReInstallAttempts is zero we still want to write this value in software hive.
                SetRemainingInstallAttempts(volatileConfiguration, winReInstallAttempts);
            }
        }

        private static void SetRemainingInstallAttempts(IVolatileConfiguration volatileConfiguration, int winReInstallAttempts)
        {
            logger.DebugFormat("Setting WinRE install attempts to '{0}'", winReInstallAttempts);
            volatileConfiguration.SetInt32Value(WIN_RE_INSTALL_ATTEMPTS_KEY_NAME, winReInstallAttempts);
        }

        private static bool IsIrrelevantFutureOs(string loadedMergedSoftwareHive)
        {
            var osFamilyVer = T.Self.GetOsFamilyVersion(loadedMergedSoftwareHive);
            return false == OsVersionUtils.IsVistaOrHigherAnyBitness(osFamilyVer);
        }

        public void OnPrepareUpload(bool isReferenceMachine)
        {
            if (isReferenceMachine == false)
            {
                return;
            }
            if (IsIrrelevantOsForUpload())
            {
                return;
            }
            StageRecoveryWimFile();
        }

        private static bool IsIrrelevantOsForUpload()
        {
            // "software" selects the running system's software hive, and XP systems are skipped.
            return OsVersionUtils.IsXpAny(T.Self.GetOsFamilyVersion("software"));
        }

        /// <summary>
        /// Installed the WinRE files by moving them to recovery partition and then moving them to the windows partition
        /// </summary>
        private static void StageRecoveryWimFile()
        {
            // Install followed by uninstall leaves the WinRE files back on the Windows partition
            // in the uploaded image. Failures are logged, not thrown.
            SafeMoveRecoveryFileToRecoveryPartition(true);
            SafeMoveRecoveryFileToWindowsPartition();
        }

        private static void SafeMoveRecoveryFileToRecoveryPartition(bool isLastInstallAttempt)
        {
            try
            {
                logger.Debug("Installing WinRE");
                T.Self.InstallWinRe();
            }
            catch (Exception ex)
            {
                // Only the final failure is logged as a warning with the full exception; earlier
                // failures log just the message at debug level.
                if (isLastInstallAttempt)
                {
                    logger.WarnFormat("Failed installing WinRE with exception '{0}'. No more install attempts", ex);
                }
                else
                {
                    logger.DebugFormat("Failed installing WinRE with exception '{0}'. The next install attempt may fix the problem", ex.Message);
                }
            }
        }

        private static void SafeMoveRecoveryFileToWindowsPartition()
        {
            try
            {
                logger.Debug("Uninstalling WinRE");
                T.Self.UninstallWinRe();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed uninstalling WinRE with exception {0}", e);
            }
        }
    }
}
