/*
 * Raises a one-time warning event when SSL transport is enabled and TLS 1.0 is the highest
 * supported version. At startup it checks a flag in volatile configuration, logs the warning only
 * while that flag is unset, and then sets the flag. Before a migration commit on a container that
 * needs provisioning, the flag is deleted so the check runs again.
 */
using System.Diagnostics;
using System.Security.Authentication;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;



namespace Ralsalia.Desktop.Shims
{
    public class TlsProtocolEventShim : IOnStartup, IOnPreCommit
    {
        private const string CheckedTlsProtocolFlagName = "CheckedTlsProtocol";

        public void OnStartup(IStartupReport startupReport)
        {
            if (NotUsingSsl())
            {
                return;
            }

            if (CheckingProtocolFirstTime() && OnlyTls10Supported())
            {
                T.Self.GetEventLogger().Log(
                    EventLogEntryType.Warning,
                    EventCodes.MajorCode.UNSECURE_TLS_VERSION_USED,
                    EventCodes.MinorCode.NONE,
                    "");
            }
            // Sets the flag even when no warning was raised, so later startups skip the check
            // until OnPreCommit deletes the flag.
            SetCheckedProtocolVersion();
        }

        private static bool NotUsingSsl()
        {
            return false == T.Self.GetConfiguration().GetConfigBool("useSslTransport");
        }

        private static void SetCheckedProtocolVersion()
        {
            T.Self.GetVolatileConfiguration().SetBoolValue(CheckedTlsProtocolFlagName, true);
        }

        private static bool OnlyTls10Supported()
        {
            var highestVersion = T.Self.GetHighestSupportedTlsVersion();
            return highestVersion == SslProtocols.Tls;
        }

        private static bool CheckingProtocolFirstTime()
        {
            // Reads an absent flag as false, so a missing value counts as the first check.
            return false == T.Self.GetVolatileConfiguration().GetBoolValue(CheckedTlsProtocolFlagName, false);
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (commitParameters.Operation != CommitOperation.Migration)
            {
                return;
            }
            if (false == ContainerLore.NeedsProvisioning(T.Self.GetContainer()))
            {
                return;
            }
            T.Self.GetVolatileConfiguration().DeleteValue(CheckedTlsProtocolFlagName);
        }
    }
}
