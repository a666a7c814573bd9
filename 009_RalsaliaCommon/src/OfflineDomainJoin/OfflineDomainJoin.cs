/*
 * Provisions computer accounts for offline domain join through an IWin32 wrapper and returns the
 * provisioning blob. The plain calls run under the current identity. ProvisionAndImpersonate logs
 * on with the given credentials, impersonates that identity and provisions on a separate thread,
 * bounded by a configurable timeout. On that path, a failure with error code 2224 when an OU was
 * requested is retried once without the OU, and the result is marked JoinedWithoutOu. Win32
 * failures are logged and turned into Win32Exception, and two static helpers map any exception to
 * an event minor code and a Win32 error code.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Common.OfflineDomainJoin
{
    public class OfflineDomainJoin : IOfflineDomainJoin
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OfflineDomainJoin));

        private IWin32 win32;
        /// <summary>
        /// Null unless the two-argument constructor is used; only the impersonating path needs it,
        /// and that path checks for it before any logon.
        /// </summary>
        private IUserImpersonatorFactory userImpersonatorFactory;

        // For multi-threaded invoke
        private DomainJoinData result;
        private Exception lastException;

        public OfflineDomainJoin(IWin32 win32)
        {
            this.win32 = win32;
            this.userImpersonatorFactory = null;
        }

        public OfflineDomainJoin(IWin32 win32, IUserImpersonatorFactory userImpersonatorFactory) : this(win32)
        {
            this.userImpersonatorFactory = userImpersonatorFactory;
        }

        public static IOfflineDomainJoin CreateOfflineDomainJoin(IWin32 win32, IUserImpersonatorFactory userImpersonatorFactory)
        {
            return new OfflineDomainJoin(win32, userImpersonatorFactory);
        }

        /// <summary>
        /// Timeouts come from ProvisionAndImpersonate and Win32Exceptions from ThrowWin32Error;
        /// anything else, including null, maps to DJOIN_FAILED_TO_RUN.
        /// </summary>
        public static ServerEventMinorCode GetExceptionToMinorCode(Exception e)
        {
            if (e is TimeoutException)
                return ServerEventMinorCode.DJOIN_TIMEOUT_EXCEEDED;
            if (e is Win32Exception)
                return ServerEventMinorCode.WIN32_EXCEPTION;

            return ServerEventMinorCode.DJOIN_FAILED_TO_RUN;
        }

        /// <summary>
        /// Follows the same three cases as GetExceptionToMinorCode, so a Win32Exception built from
        /// code 5 reports 5 back, and null gives 1.
        /// </summary>
        public static int GetExceptionToWin32ErrorCode(Exception e)
        {
            if (e is TimeoutException)
                return 1460; // ERROR_TIMEOUT
            if (e is Win32Exception)
                return ((Win32Exception)e).NativeErrorCode;

            // ERROR_INVALID_FUNCTION
            return 1;
        }

        /// <summary>
        /// Never retries without the OU, and drops the JoinedWithoutOu flag by returning only the
        /// blob.
        /// </summary>
        public string Provision(string domainName, string machineName, string ou)
        {
            return Provision(domainName, machineName, ou, false).Blob;
        }

        /// <summary>
        /// Uses the package API, which also takes certificate templates, policy names and CA import
        /// options. There is no retry without the OU, and any nonzero return becomes a
        /// Win32Exception carrying that code.
        /// </summary>
        public string Provision(string domainName, string machineName, string ou, string[] certTemplates, string[] policyNames, bool importCaCerts, bool reuse)
        {
            string result;
            string ouToUse = StringUtils.NullifyTrimmedEmptyString(ou);
            logger.DebugFormat("OfflineDomainJoin Provision. Join domain domainName:{0} machineName:{1} ou:{2}, certTemplates:{3}, policyNames:{4},importCaCerts: {5}, reuse:{6}",
                               domainName, machineName, ouToUse, certTemplates, policyNames, importCaCerts, reuse);
            uint retval = win32.NetCreateProvisionPackage(domainName,
                                                   machineName,
                                                   ouToUse,
                                                   null,
                                                   policyNames,
                                                   certTemplates,
                                                   importCaCerts,
                                                   reuse,
                                                   out result);
            if (retval != 0)
            {
                ThrowWin32Error("NetCreateProvisionPackage", (int)retval);
            }

            return result;
        }

        private DomainJoinData Provision(string domainName, string machineName, string ou, bool retryWhenExists)
        {
            string result;
            string ouToUse = StringUtils.NullifyTrimmedEmptyString(ou);
            logger.DebugFormat("OfflineDomainJoin Provision. Join domain domainName:{0} machineName:{1} ou:{2}", domainName, machineName, ouToUse);
            uint retval = win32.NetProvisionComputerAccountString(domainName, 
                                                        machineName, 
                                                        ouToUse,
                                                        null,
                                                        2u,
                                                        out result);

            // Checked before the error test, so a retryable 2224 never throws here. The retry
            // passes a null OU and false, so it recurses at most once, and a failure on the retry
            // throws from the inner call.
            if (ShouldRetry(retryWhenExists, retval, ou))
            {
                DomainJoinData retryResult = Provision(domainName, machineName, null, false);
                retryResult.JoinedWithoutOu = true;
                return retryResult;
            }

            if (retval != 0)
            {
                ThrowWin32Error("NetProvisionComputerAccountString", (int)retval);
            }

            return new DomainJoinData(result);
        }

        /// <summary>
        /// Looks at the caller's ou, not the value returned by NullifyTrimmedEmptyString. For
        /// example, (true, 2224, "OU=x") gives true, while (true, 2224, null) and (false, 2224,
        /// "OU=x") give false.
        /// </summary>
        private static bool ShouldRetry(bool retryWhenExists, uint errorCode, string ou)
        {
            if (!retryWhenExists)
                return false;
            
            if (ou == null)
                return false;

            return errorCode == 2224u;
        }

        public DomainJoinData ProvisionAndImpersonate(string username,
                                                  string password,
                                                  string domainName,
                                                  string machineName,
                                                  string ou)
        {
            // The config value is in milliseconds and defaults to 60000, a one-minute limit that
            // shows as 00:01:00 in the timeout message.
            TimeSpan joinTimeout = TimeSpan.FromMilliseconds(ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("offlineDomainJoinApiTimeoutMs", 60000L));
            DomainJoinData callResult = default(DomainJoinData);
            Exception callException = null;
            // The result and exception are locals captured by the lambda, so concurrent calls on
            // one instance do not see each other's outcomes.
            Thread joinThread = new Thread(() =>
            {
                try
                {
                    callResult = UnsafeProvisionAndImpersonate(username, password, domainName, machineName, ou);
                }
                catch (Exception e)
                {
                    callException = e;
                }
            });
            joinThread.Start();
            // After a timeout the worker thread keeps running and can still set this call's
            // result or exception later; nothing here stops it.
            bool isSuccessfull = joinThread.Join(joinTimeout);
            if (!isSuccessfull)
            {
                string errorMessage = String.Format("Domain join failed with timeout. {0}", joinTimeout);
                logger.Warn(errorMessage);
                throw new TimeoutException(errorMessage);
            }

            // Rethrowing here loses the worker thread's original stack trace. The exception
            // belongs to this call only.
            if (callException != null)
                throw callException;

            return callResult;
        }

        private void SafeProvisionAndImpersonate(string username,
                                                  string password,
                                                  string domainName,
                                                  string machineName,
                                                  string ou)
        {
            try
            {
                result = UnsafeProvisionAndImpersonate(username, password, domainName, machineName, ou);
            }
            catch (Exception e)
            {
                lastException = e;
            }
        }

        private DomainJoinData UnsafeProvisionAndImpersonate(string username, 
                                                       string password, 
                                                       string domainName, 
                                                       string machineName, 
                                                       string ou)
        {
            // Fails before any logon when the factory is missing.
            EnsureFactoryInitialized();
            string user = StringUtils.GetUserName(username);
            // The password is never logged; only the user name from StringUtils.GetUserName and
            // the target values are.
            logger.DebugFormat("OfflineDomainJoin ProvisionAndImpersonate. username: {0} domainName:{1} machineName:{2} ou:{3}", user, domainName, machineName, ou);
            IntPtr logonToken;
            // A NewCredentials logon keeps the local identity and uses the given credentials for
            // outbound network access. On failure the error code is read and thrown before the
            // token is used.
            if (!win32.LogonUser(user, domainName, password, Win32.LogonType.NewCredentials,
                        Win32.LogonProvider.Default, out logonToken))
            {
                ThrowWin32Error("LogonUser");
            }

            IntPtr impersonatedToken;
            DomainJoinData result;
            // Nested usings tie each token's session and the impersonator to this scope, so they
            // are disposed in reverse order even when a step throws.
            using (ISessionToken logonTokenSession = userImpersonatorFactory.CreateSessionToken(logonToken))
            {
                // The duplicate at SecurityImpersonation level is the token handed to the
                // impersonator; the original logon token stays wrapped by the outer session.
                if (!win32.DuplicateToken(logonToken, Win32.ImpersonationLevel.SecurityImpersonation, out impersonatedToken))
                {
                    ThrowWin32Error("DuplicateToken");
                }

                using (ISessionToken impersonatedTokenSession = userImpersonatorFactory.CreateSessionToken(impersonatedToken))
                {
                    using (IUserImpersonator impersonator = userImpersonatorFactory.CreateImpersonator(impersonatedTokenSession))
                    {
                        impersonator.Impersonate();
                        // Runs with retry enabled, so an OU-related 2224 failure comes back as a
                        // blob with JoinedWithoutOu set. If Provision throws, Undo below is
                        // skipped and only the impersonator's disposal runs.
                        result = Provision(domainName, machineName, ou, true);
                        impersonator.Undo();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the thread's last Win32 error, so it must be called straight after the failing
        /// call, before any other Win32 call can overwrite it.
        /// </summary>
        private void ThrowWin32Error(string functionName)
        {
            ThrowWin32Error(functionName, win32.GetLastWin32Error());
        }

        /// <summary>
        /// Logs at warn level and then throws; the code goes into NativeErrorCode, which
        /// GetExceptionToWin32ErrorCode reads back.
        /// </summary>
        private static void ThrowWin32Error(string functionName, int lastWin32Error)
        {
            logger.WarnFormat("Djoin failed during {0}, error {1}", functionName, lastWin32Error);
            throw new Win32Exception(lastWin32Error);
        }

        private void EnsureFactoryInitialized()
        {
            if (this.userImpersonatorFactory == null)
            {
                throw new ArgumentNullException("UserImpersonatorFactory must be initialized when impersonating");
            }
        }
    }
}
