/*
 * Before a commit, sets the Start value of each matching service under
 * System\CurrentControlSet\Services to 4, the Windows value for a disabled service, and on cancel
 * writes back the values it replaced. The semicolon-separated prePivotServicesToDisable setting
 * supplies regular expressions. Each one is anchored to the whole name and matched, ignoring case,
 * against every subkey name of the Services key. Old Start values are kept in a static dictionary
 * that each commit starts afresh, so a cancel restores only the services changed by the latest
 * run. A failure on one service is logged, and the rest are still processed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.EventCodes;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /**
     <summary>
     	Commonly called pre-pivot. 
     	This shim disables the services configured to be disabled, and restores them if the commit is cancelled.
     </summary>
     */
    public class PrePivotShim : IOnPreCommit, IOnCancelCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PrePivotShim));
        private const string LineStartAnchor = "^";
        private const string LineEndAnchor = "$";
        private List<string> servicesToDisable;
        private static Dictionary<string, uint> previousServiceStartValues;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            Go();
        }

        public void OnCancelCommit()
        {
            CancelCommit();
        }

        /**
        <summary>
        	We query the servicesToDisable parameter for patterns. In here we parse the semicolon string.
        </summary>
        */

        private void Go()
        {
            ReadConfigValues();
            DisableServices();
        }

        /**
        <summary>
        The list of services to disable at startup explicitly.
        </summary>
        */
        private void ReadConfigValues()
        {
            string servicesToDisableString = T.Self.GetConfiguration().GetConfigString("prePivotServicesToDisable");
            // Split keeps empty entries, so a doubled or trailing semicolon yields an empty
            // pattern, which anchored as ^$ can match only an empty name. Example: "WSearch;Sys.*"
            // gives two patterns.
            servicesToDisable = new List<string>(servicesToDisableString.Split(';'));
        }

        private void DisableServices()
        {
            // Reset on every commit, before any key is touched, so values saved by an earlier
            // commit are dropped.
            previousServiceStartValues = new Dictionary<string, uint>();
            string fullServicesKey = StringUtils.ConcatPath(@"System\CurrentControlSet", @"\Services");
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullServicesKey, Win32Defs.RegSAM.AllAccess))
            {
                // The subkey names are read once and reused for every pattern.
                IEnumerable<string> subkeys = key.GetSubKeyNames();
                foreach (string serviceNamePattern in servicesToDisable)
                {
                    DisableServicesByRegex(serviceNamePattern, subkeys);
                }
            }
        }

        private void DisableServicesByRegex(string serviceNamePattern, IEnumerable<string> services)
        {
            string servicePattern = ChangeToMatchOnlyCompleteString(serviceNamePattern);
            Regex serviceNameRegex = new Regex(servicePattern, RegexOptions.IgnoreCase);

            foreach (string serviceName in services)
            {
                DisableServiceByRegex(serviceName, serviceNameRegex);
            }
        }

        private string ChangeToMatchOnlyCompleteString(string serviceNamePattern)
        {
            // Example: "Sys.*" becomes "^Sys.*$", which matches "SysMain" but not "MySysSvc".
            return string.Format("{0}{1}{2}", LineStartAnchor, serviceNamePattern, LineEndAnchor);
        }

        private void DisableServiceByRegex(string serviceName, Regex serviceNameRegex)
        {
            // The value from PathUtils.FileName is both tested against the pattern and used to
            // open the service key, so the two stay in step.
            string serviceNameOnly = PathUtils.FileName(serviceName);

            if (serviceNameRegex.IsMatch(serviceNameOnly))
            {
                SafeDisableService(serviceNameOnly);
            }
        }

        private void DisableService(string serviceName)
        {
            logger.DebugFormat("Disabling service {0}", serviceName);
            using (INativeKey key = OpenNativeKey(serviceName))
            {
                if (key == null)
                {
                    // A key that cannot be opened is skipped, and nothing is recorded for it.
                    return;
                }

                NativeRegistryValue currentServiceStartValue = key.GetValue("Start");
                if (currentServiceStartValue == null)
                {
                    logger.DebugFormat("Couldn't find start value for service {0}", serviceName);
                    // With no Start value the service is left as it is and not recorded, so a
                    // cancel will not write to it.
                    return;
                }

                // The old Start value is saved before it is overwritten, so cancel can restore it.
                // A service matched by two patterns keeps the value saved on its first match.
                if (!previousServiceStartValues.ContainsKey(serviceName))
                {
                    previousServiceStartValues[serviceName] = NativeRegistryValue.AsDword(currentServiceStartValue);
                }

                key.SetValue(NativeRegistryValue.FromDword("Start", 4u));
            }
        }

        /// <summary>
        /// An exception on one service is logged as a warning and swallowed, so the remaining
        /// matches and patterns still run.
        /// </summary>
        private void SafeDisableService(string serviceName)
        {
            try
            {
                DisableService(serviceName);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to disable service {0}, error {1}", serviceName, e);
            }
        }

        private void CancelCommit()
        {
            // Only services whose old value was saved are restored, and each restore is guarded on
            // its own so one failure does not stop the others.
            foreach (string serviceName in previousServiceStartValues.Keys)
            {
                SafeRestoreServiceState(serviceName);
            }
        }

        private void SafeRestoreServiceState(string serviceName)
        {
            try
            {
                RestoreServiceState(serviceName);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to restore service {0}, error {1}", serviceName, e);
            }
        }

        private void RestoreServiceState(string serviceName)
        {
            logger.TraceFormat("Restoring service {0}", serviceName);
            // The saved DWORD is written back as Start, replacing the 4 set during the commit.
            uint dwordValue = previousServiceStartValues[serviceName];
            using (INativeKey key = OpenNativeKey(serviceName))
            {
                if (key == null)
                {
                    return;
                }

                key.SetValue(NativeRegistryValue.FromDword("Start", dwordValue));
            }
        }

        private INativeKey OpenNativeKey(string serviceName)
        {
            string servicesKeyPath = PathUtils.FullPath(@"System\CurrentControlSet", @"\Services", serviceName);
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, servicesKeyPath, Win32Defs.RegSAM.AllAccess);
        }
    }
}
