/*
 * Builds a WindowsLicenseStatus holding the installed Windows license text and whether it is
 * activated, choosing the method by OS version. On Vista or later it queries WMI for a licensing
 * product with LicenseStatus 1 and a fixed ApplicationId, and activation simply means such a
 * product was found. On older systems the license text comes from the setup product ID in the
 * registry, and activation depends on whether a Win32_WindowsProductActivation instance still
 * requires activation. WMI failures are logged and swallowed: on newer systems they give a null
 * license and not activated, on older ones they give activated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Microsoft.Win32;

using ManagementObject = System.Management.ManagementObject;

namespace Ralsalia.Desktop.Service
{
    public class WindowsLicenseCensus
    {
        /// <summary>
        /// COM errors carrying this HRESULT are logged at Info level; every other failure is logged
        /// only at Trace.
        /// </summary>
        private const int ShutdownInProgressHResult = unchecked((int)0x8007045B);

        private static ILogger logger = LogFactory.GetLogger(typeof(WindowsLicenseCensus));

        public static WindowsLicenseStatus BuildWindowsLicenseStatus()
        {
            logger.TraceFormat("BuildWindowsLicenseStatus");
            WindowsLicenseStatus windowsLicenseStatus = new WindowsLicenseStatus();

            if (IsVistaOrLater())
            {
                windowsLicenseStatus.License = GetVistaOrLaterActivatedLicense();
                // Activation follows only from whether a license came back, so a failed or empty
                // WMI query reports not activated.
                windowsLicenseStatus.Activated = (windowsLicenseStatus.License != null);
            }
            else
            {
                windowsLicenseStatus.License = GetWinXpLicense();
                // Here the license text and the activation flag come from separate sources and are
                // not checked against each other.
                windowsLicenseStatus.Activated = IsWindowsActivated();
            }
            
            logger.TraceFormat("BuildWindowsLicenseStatus WindowsActivated = {0}", windowsLicenseStatus.Activated);
            return windowsLicenseStatus;
        }

        private static string GetWinXpLicense()
        {
            return T.Self.XpLicenseDescription(GetSetupPid());
        }

        private static string GetVistaOrLaterActivatedLicense()
        {
            try
            {
                return UnsafeGetVistaOrLaterActivatedLicense();
            }
            catch (COMException e)
            {
                if (e.ErrorCode == ShutdownInProgressHResult)
                {
                    logger.InfoFormat("Failed querying Win7 Activated license from WMI - shutdown in progress ({0})",
                        e.Message);
                }
                else
                {
                    logger.TraceFormat("Failed querying Win7 Activated license from WMI ({0})", e.Message);
                }
                // Both branches give a null license, which BuildWindowsLicenseStatus reads as not
                // activated.
                return null;
            }
            catch (Exception e)
            {
                logger.TraceFormat("Failed querying Win7 Activated license from WMI ({0})", e.Message);
                return null;
            }
        }

        private static string UnsafeGetVistaOrLaterActivatedLicense()
        {
            // Matches only licensing products with LicenseStatus=1 and the given ApplicationId;
            // the string is the whole query, not a suffix added to anything.
            const string licenseQuerySuffix =
                @"select * from SoftwareLicensingProduct where LicenseStatus=1 " +
                "AND ApplicationId=\"55c92734-d682-4d71-983e-d6ec3f16059f\"";

            var wmiScope = T.Self.CreateManagementScope();
            ICollection<IWMIObject> licenses = T.Self.ExecuteWMIQuery(wmiScope, licenseQuerySuffix);
            try
            {
                foreach (var license in licenses)
                {
                    // Returns the first matching product only. Its text is built before the
                    // finally block runs, so disposing every returned object afterwards does not
                    // affect the result.
                    return FormatLicenseInfo(license);
                }
            }
            finally
            {
                foreach (var license in licenses)
                {
                    // The empty using block disposes each object as soon as it is reached.
                    using (license)
                    {
                    }
                }
            }

            return null;
        }

        private static string FormatLicenseInfo(IWMIObject wmiObject)
        {
            var description = (string)wmiObject.GetPropertyValue("Description");
            var name = (string)wmiObject.GetPropertyValue("Name");
            // Example: description "Desc" and name "Name" give "Desc (Name)"; a null property
            // shows up as an empty string.
            return string.Format("{0} ({1})", description, name);
        }

        private static string GetSetupPid()
        {
            // A missing key yields a null PID, which GetWinXpLicense passes on as it is.
            using (var subKey = OpenSubKey(@"SYSTEM\Setup\Pid"))
            {
                // should never happen
                if (subKey == null)
                {
                    return null;
                }
                return NativeRegistryValue.AsString(subKey.GetValue("Pid"));
            }
        }

        private static bool HasWmiInstance(string propertyName, string querySuffix)
        {
            var wmiScope = T.Self.CreateManagementScope();
            // Example: "Win32_WindowsProductActivation" with "where ActivationRequired=1" builds
            // "select * from Win32_WindowsProductActivation where ActivationRequired=1".
            string query = "select * from " + propertyName + " " + querySuffix;
            try
            {
                ICollection<IWMIObject> wmiProperties = T.Self.ExecuteWMIQuery(wmiScope, query);
                // Only the count matters; the objects are disposed right after it is taken.
                bool result = (wmiProperties.Count != 0);
                DisposeWmiProperties(wmiProperties);
                return result;
            }
            catch (System.Management.ManagementException ex)
            {
                logger.TraceFormat("Failed querying WMI: {0} (ManagementException: {1}, ErrorCode: {2})", query, ex.Message, ex.ErrorCode);
                // Every failure path returns false, the same answer as an empty result, so callers
                // cannot tell a query error from no instance.
                return false;
            }
            catch (COMException e)
            {
                if (e.ErrorCode == ShutdownInProgressHResult)
                {
                    logger.InfoFormat("Failed querying WMI: {0} (other exception: {1})", query, e.Message);
                }
                else
                {
                    logger.TraceFormat("Failed querying WMI: {0} (other exception: {1})", query, e.Message);
                }
                return false;
            }
            catch (Exception e)
            {
                logger.TraceFormat("Failed querying WMI: {0} (other exception: {1})", query, e.Message);
                return false;
            }
        }

        private static void DisposeWmiProperties(ICollection<IWMIObject> wmiProperties)
        {
            foreach (var wmiProperty in wmiProperties)
            {
                using (wmiProperty)
                {
                }
            }
        }

        private static bool IsWindowsActivated()
        {
            // Activated means no instance still requires activation; because a failed query
            // returns false, it also counts as activated.
            return !HasWmiInstance("Win32_WindowsProductActivation", "where ActivationRequired=1");
        }

        private static bool IsVistaOrLater()
        {
            return OsVersionUtils.IsVistaOrLaterAnyBitness(T.Self.GetOsVersion());
        }

        private static INativeKey OpenSubKey(string path)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read);
        }
    }
}
