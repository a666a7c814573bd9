using System;

using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Decides when to verify a download.
    /// Designs to protect against the case the computer is rebooted and we lost cache pinness.
    /// Keeping track of time and installed components should cover all cases.
    ///
    /// This initial implementation meets our expectations in most cases, but it still doesn't cover all:
    ///
    /// 1) It doesn't handle the case somebody uninstalls an application and installes it again.
    ///    For the time being the sky looks clear.
    ///
    /// </summary>
    public class Verisimilitude : IVerisimilitude
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Verisimilitude));

        private DateTime downloadStartTime;
        /// <summary>
        /// Zero blocks all further pre-boot checks until Reset; a negative count from the config
        /// never reaches zero and so sets no limit.
        /// </summary>
        private int remainingVerifications;
        private string lastInstalledComponentsHash;
        /// <summary>
        /// Once a change is seen it sticks until the next download starts or Reset, even if the
        /// hash later matches again.
        /// </summary>
        private bool componentsChangedCachedResult;
        
        public void Reset()
        {
            componentsChangedCachedResult = false;
            remainingVerifications = T.Self.GetConfiguration().GetConfigInt("maxVerifications");
            logger.InfoFormat("Reset: {0} remaining verifications", remainingVerifications);
        }

        public void OnStartDownload()
        {
            componentsChangedCachedResult = false;
            // The start time and the base hash are set together; the time and component checks
            // both measure from this point.
            downloadStartTime = T.Self.UtcNow();
            lastInstalledComponentsHash = T.Self.GetHashForInstalledComponents();
        }

        public bool ShouldVerifyDownloadBeforePendingBoot()
        {
            if (remainingVerifications == 0)
            {
                logger.InfoFormat("ShouldVerifyDownloadBeforePendingBoot: download verifications are no longer allowed.");
                return false;
            }
            // The time check runs first, and when it passes the component hash is not read at all.
            if (TooMuchTimePassed() || InstalledComponentsChanged())
            {
                // Only pre-boot checks use up the budget; checks during pending boot never
                // decrease it.
                --remainingVerifications;
                logger.InfoFormat("ShouldVerifyDownloadBeforePendingBoot: should verify (remainingVerifications = {0})",
                                  remainingVerifications);
                return true;
            }
            logger.DebugFormat("ShouldVerifyDownloadBeforePendingBoot: no need for a verification phase");
            return false;
        }

        public bool ShouldVerifyDownloadDuringPendingBoot()
        {
            if (!IsVerifyPendingBootEnabled())
            {
                return false;
            }

            bool shouldVerify = InstalledComponentsChanged();
            logger.InfoFormat("ShouldVerifyDownloadDuringPendingBoot: should verify? {0}", shouldVerify);
            return shouldVerify;
        }

        private bool IsVerifyPendingBootEnabled()
        {
            return T.Self.GetConfiguration().GetConfigBool("pendingBootValidationsEnabled");
        }

        private bool TooMuchTimePassed()
        {
            // We check if a too much time has passed since the download was started, just in case somebody rebooted the 
            // computer and the shadow pinner was cleared.
            // If this is the case the service is back and no changes were made to the installed applications, there's
            // nothing wrong with downloading it again to the cache since it was unpinned.
            DateTime utcNow = T.Self.UtcNow();
            double diff = utcNow.Subtract(downloadStartTime).TotalMinutes;
            int verificationMaxTimeInMinutes = T.Self.GetConfiguration().
                GetConfigInt("verificationThresholdInMinutes"); 
            // Strictly greater: with a threshold of 60, exactly 60 minutes does not trigger a
            // check.
            bool timePassed = diff > verificationMaxTimeInMinutes;
            if (timePassed)
            {
                logger.InfoFormat("Too much time passed since download was started.");
            }
            return timePassed;
        }
        
        private bool InstalledComponentsChanged()
        {
            if (componentsChangedCachedResult)
            {
                return true;
            }
            string curInstalledComponentsHash = T.Self.GetHashForInstalledComponents();
            if (curInstalledComponentsHash.Equals(lastInstalledComponentsHash))
            {
                logger.TraceFormat("InstalledComponentsChanged No changes in installed applications.");
                return false;
            }
            logger.InfoFormat("InstalledComponentsChanged An application was added/removed since download was started.");
            componentsChangedCachedResult = true;
            return true;
        }
    }
}
