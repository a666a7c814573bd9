/*
 * Rejoins the machine to the domain or workgroup recorded in volatile configuration. It reports
 * whether the rejoin succeeded and whether another try should follow the next boot. Rejoin runs
 * one instance: InitJoinInfo descrambles the credentials, reads the target and the retry settings,
 * and builds the log helper and a join strategy. Go then runs the strategy's preparation, an
 * optional unjoin and the join, each tried up to maxRetries times with retryInterval between
 * attempts. shouldRetryAfterBoot starts true and is cleared only by success or by a non-retriable
 * failure.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Shims
{
    public class DomainRehab
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DomainRehab));
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();

        private string userName;
        private string domainName;
        private string password;
        private string accountOu;
        private bool isDomain;
        private bool isOfflineJoin;
        private bool isSuccessful;
        /// <summary>
        /// Stays true when retries run out or the unjoin fails, so those cases ask for another try
        /// after boot.
        /// </summary>
        private bool shouldRetryAfterBoot = true;
        private TimeSpan retryInterval;
        private int maxRetries;
        private IConfiguration config = T.Self.GetConfiguration();
        private IVolatileConfiguration volatileConfiguration = T.Self.GetVolatileConfiguration();
        private DomainLogUtils domainLogUtils;
        private IScrambler scrambler = T.Self.CreateScrambler();
        private DomainJoinStrategy domainStrategy;

        public static void Rejoin(out bool isSuccessful, out bool shouldRetryAfterBoot)
        {
            DomainRehab rehab = new DomainRehab();
            rehab.Go();
            isSuccessful = rehab.isSuccessful;
            shouldRetryAfterBoot = rehab.shouldRetryAfterBoot;
        }

        private TimeSpan GetRetryInterval()
        {
            // Because intervalMs is a long, the product is computed in 64 bits. 5000 ms gives
            // 50,000,000 ticks, or five seconds; anything above 214,748 ms would not fit an int
            // tick count.
            long intervalMs = config.GetConfigInt("domainJoinIntervalMs");
            const int OneMillisIn100NanoSeconds = 10000; // one millisecond = 10000 * 100ns
            return new TimeSpan(intervalMs * OneMillisIn100NanoSeconds);
        }

        private void InitJoinInfo()
        {
            InitCredentials();

            domainName = volatileConfiguration.GetStringValue("MachineIdPrepDomain");
            accountOu = volatileConfiguration.GetStringValue("MachineIdPrepOU");
            // An empty OU becomes null, so the strategy and the log helper both see null rather
            // than an empty string.
            if (String.IsNullOrEmpty(accountOu))
            {
                accountOu = null;
            }
            
            isDomain = volatileConfiguration.GetBoolValue("MachineIdPrepIsDomain");
            // Defaults to false when absent, which selects the legacy strategy.
            isOfflineJoin = volatileConfiguration.GetBoolValue("MachineIdPrepOfflineDomainJoinFlag", false);

            retryInterval = GetRetryInterval();
            maxRetries = config.GetConfigInt("domainJoinRetries");

            // Built before the strategy because CreateJoinStrategy hands this helper to it.
            domainLogUtils = new DomainLogUtils(isDomain, domainName, accountOu);
            domainStrategy = CreateJoinStrategy();
        }

        private void InitCredentials()
        {
            string scrambledUsername = volatileConfiguration.GetStringValue("MachineIdPrepUsername");
            string scrambledPassword = volatileConfiguration.GetStringValue("MachineIdPrepPassword");

            // With no user name, both credentials are null and any stored password is ignored. A
            // user name with no password gets an empty password instead.
            if (string.IsNullOrEmpty(scrambledUsername))
            {
                userName = null;
                password = null;
                logger.DebugFormat("Scrambled user name is null or empty - using null credentials.");
                return;
            }

            userName = scrambler.Descramble(scrambledUsername);

            if (string.IsNullOrEmpty(scrambledPassword))
            {
                logger.DebugFormat("Scrambled password is null or empty - using an empty password.");
                password = "";
                return;
            }

            password = scrambler.Descramble(scrambledPassword);
        }

        private void Go()
        {
            eventLogger.LogOperationProgress(EventLogEntryType.SuccessAudit, EventCodes.MinorCode.CLIENT_PROGRESS_JOINING_DOMAIN, String.Empty);

            InitJoinInfo();

            // A failed preparation returns with isSuccessful still false. shouldRetryAfterBoot
            // keeps whatever PerformActionWithRetries left in it.
            if (!PrepareForJoin())
            {
                return;
            }

            // Short-circuits, so Join runs only when the unjoin succeeded or was not needed.
            isSuccessful = Leave() && Join();
            if (isSuccessful)
            {
                shouldRetryAfterBoot = false;
            }
        }

        private bool Leave()
        {
            if (!NeedUnjoin())
            {
                return true;
            }

            uint unjoinResultCode = 0;
            // With maxRetries of zero or less, no attempt runs and the failure is logged with code
            // 0.
            for (int currAttempt = 0; currAttempt < maxRetries; currAttempt++)
            {
                if (domainStrategy.LeaveAttempt(out unjoinResultCode))
                {
                    // Clearing the flag on success keeps a later run from unjoining again.
                    volatileConfiguration.DeleteValue("MachineIdPrepNeedsUnjoin");
                    return true;
                }
                // The wait also follows the last failed attempt, before the failure is logged.
                T.Self.GetQuitEvent().WaitOnQuitEvent(retryInterval);
            }

            domainLogUtils.LogFailedToUnjoin(unjoinResultCode);
            return false;
        }

        private bool NeedUnjoin()
        {
            return volatileConfiguration.GetBoolValue("MachineIdPrepNeedsUnjoin", false);
        }

        /// <summary>
        /// Returns true only on CompletedSuccessfully. A Retry result waits and loops, and any
        /// other result ends the loop at once. Running out of attempts logs LogNoMoreRetries and
        /// returns false.
        /// </summary>
        private bool PerformActionWithRetries(Func<AttemptResult> action)
        {
            for (int currAttempt = 0; currAttempt < maxRetries; currAttempt++)
            {
                AttemptResult result = action.Invoke();
                if (result == AttemptResult.Retry)
                {
                    T.Self.GetQuitEvent().WaitOnQuitEvent(retryInterval);
                }
                else
                {
                    // If the attempt failed but there is no point in retrying - don't retry after boot.
                    if (result == AttemptResult.NonRetriableFailure)
                    {
                        shouldRetryAfterBoot = false;
                    }

                    return result == AttemptResult.CompletedSuccessfully;
                }
            }

            domainLogUtils.LogNoMoreRetries();
            return false;
        }

        private bool Join()
        {
            return PerformActionWithRetries(domainStrategy.JoinAttempt);
        }

        private bool PrepareForJoin()
        {
            return PerformActionWithRetries(domainStrategy.PrepareForJoinAttempt);
        }

        private DomainJoinStrategy CreateJoinStrategy()
        {
            if (isOfflineJoin)
            {
                return new AvantgardeDomainJoinStrategy(domainLogUtils, userName, password, domainName, accountOu, isDomain);
            }
            return new LegacyDomainJoinStrategy(domainLogUtils, userName, password, domainName, accountOu, isDomain);
        }
    }
}
