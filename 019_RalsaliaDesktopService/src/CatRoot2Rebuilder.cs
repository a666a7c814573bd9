/*
 * Decides whether to rebuild the CatRoot2 catalog store and does so through
 * Initpki_DllRegisterServer. On systems whose major OS version is not 5, it only runs a catalog
 * trust check of ntoskrnl.exe and stops. On version 5, it skips everything unless a base image or
 * restore commit is pending. If trust checking is enabled and applicable, it tries the check first
 * and skips the rebuild when it succeeds. Otherwise, it logs an event when the check was attempted
 * and failed, then rebuilds. Rebuild failures are logged and swallowed, so Go does not throw from
 * that step.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Diagnostics;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Common;

    public class CatRoot2Rebuilder
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CatRoot2Rebuilder));

        public static void Go()
        {
            if (!IsXp())
            {
                VerifyTrust();
                return;
            }

            if (!NeedCommit())
            {
                logger.Trace("Not rebuilding CatRoot2 -- no commit");
                return;
            }

            // The && short-circuit means VerifyTrust runs only when verification is enabled and
            // applicable.
            if (ShouldVerifyTrust() && VerifyTrust())
            {
                logger.Trace("Not rebuilding CatRoot2 -- signature verification succeeded");
                return;
            }

            // Reaching here with verification enabled means the check ran and failed, so the event
            // records that failure before the rebuild.
            if (ShouldVerifyTrust())
            {
                LogEvent(EventLogEntryType.Information, EventCodes.MajorCode.REBUILD_CATROOT_TIMEOUT_EXPIRED);
            }

            logger.Debug("Rebuilding CatRoot2 -- calling Initpki_DllRegisterServer");
            SafeRebuild();
            logger.Debug("Done rebuilding CatRoot2 -- calling Initpki_DllRegisterServer");
        }

        private static bool ShouldVerifyTrust()
        {
            // GetConfigBool throws if the key is absent from both configuration sources.
            if (!T.Self.GetConfiguration().GetConfigBool("verifyTrustEnabled"))
            {
                return false;
            }

            if (T.Self.IsPosReady2009() || T.Self.IsWePos())
            {
                return false;
            }

            return true;
        }

        private static void LogEvent(EventLogEntryType level, EventCodes.MajorCode majorCode)
        {
            T.Self.GetEventLogger().Log(level, majorCode, EventCodes.MinorCode.NONE, "");
        }

        private static bool VerifyTrust()
        {
            var systemDir = T.Self.GetFolderPath(Environment.SpecialFolder.System);
            var ntoskrnlPath = PathUtils.FullPath(systemDir, "ntoskrnl.exe");
            logger.TraceFormat("Verifying trust of {0} using security catalog, hoping to trigger catroot2 rebuild", ntoskrnlPath);
            // Any non-null result counts as successful verification.
            return T.Self.VerifyTrustByCatalog(ntoskrnlPath) != null;
        }

        private static void SafeRebuild()
        {
            try
            {
                T.Self.GetWin32Api().Initpki_DllRegisterServer();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Initpki_DllRegisterServer exception {0}", e.Message);
                logger.TraceFormat("Stack {0}", e.ToString());
            }
        }

        private static bool NeedCommit()
        {
            return T.Self.GetContainer().ShouldCommitBaseImage ||
                   T.Self.GetContainer().ShouldCommitRestore;
        }

        private static bool IsXp()
        {
            // Matches Windows NT 5.x versions only.
            return T.Self.GetOsVersion().Version.Major == 5;
        }
    }
}
