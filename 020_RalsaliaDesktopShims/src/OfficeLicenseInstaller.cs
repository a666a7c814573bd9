/*
 * Calls Windows software-licensing WMI classes in root\cimv2: SoftwareLicensingService and
 * SoftwareLicensingProduct for SPP, and OfficeSoftwareProtectionService and
 * OfficeSoftwareProtectionProduct for OSPP. The install methods invoke InstallLicense or
 * InstallProductKey on the first service instance returned. The activation methods reduce each
 * full key to its last five characters, enumerate every product instance, and call Activate on
 * those whose PartialProductKey matches. Failures of single WMI method calls are logged as
 * warnings and not rethrown; errors while creating the class or enumerating instances are not
 * caught here.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class OfficeLicenseInstaller
    {
        private static ILogger logger = LogFactory.GetLogger(typeof (OfficeLicenseInstaller));

        public static void InstallSppLicense(string license)
        {
            InstallOfficeLicense("SoftwareLicensingService", new object[] {license});
        }

        public static void InstallOsppLicense(string license)
        {
            InstallOfficeLicense("OfficeSoftwareProtectionService", new object[] {license});
        }

        public static void InstallSppProductKey(string key)
        {
            InstallOfficeProductKey("SoftwareLicensingService", new object[] {key});
        }

        public static void InstallOsppProductKey(string key)
        {
            InstallOfficeProductKey("OfficeSoftwareProtectionService", new object[] {key});
        }

        public static void ActivateOfficeProductKeysInSpp(IEnumerable<string> productKeysToActivate)
        {
            ActivateOfficeKeys("SoftwareLicensingProduct", productKeysToActivate);
        }

        public static void ActivateOfficeProductKeysInOspp(IEnumerable<string> productKeysToActivate)
        {
            ActivateOfficeKeys("OfficeSoftwareProtectionProduct", productKeysToActivate);
        }

        private static void ActivateOfficeKeys(string wmiClassName, IEnumerable<string> productKeysToActivate)
        {
            var partialProductKeysToActivate = GetPartialProductKeys(productKeysToActivate);

            // The WMI scope is the local machine's root\cimv2 namespace.
            const string scopeStr = @"\\localhost\root\cimv2";
            var productClass = T.Self.CreateManagementClass(scopeStr, wmiClassName);

            var productObjects = productClass.GetInstances();

            ActivateAndDisposeProducts(productObjects, partialProductKeysToActivate);
        }

        private static void ActivateAndDisposeProducts(IEnumerable<IManagementObject> productObjects,
                                                       HashSet<string> partialProductKeysToActivate)
        {
            foreach (var productObject in productObjects)
            {
                // Each enumerated object is disposed, including those skipped because their key
                // does not match.
                using (productObject)
                {
                    var partialProductKey = GetPartialProductKey(productObject);

                    if (!ShouldActivate(partialProductKey, partialProductKeysToActivate))
                    {
                        continue;
                    }

                    SafeActivate(productObject, partialProductKey);
                }
            }
        }

        private static bool ShouldActivate(string partialProductKey, HashSet<string> partialProductKeysToActivate)
        {
            // Products that report a null or empty PartialProductKey are never activated.
            return !string.IsNullOrEmpty(partialProductKey) && partialProductKeysToActivate.Contains(partialProductKey);
        }

        private static void SafeActivate(IManagementObject productObject, string partialProductKey)
        {
            try
            {
                productObject.InvokeMethod("Activate", new object[] {});

                logger.InfoFormat("Activate called for product key {0}", partialProductKey);
            }
            catch (Exception exception)
            {
                logger.WarnFormat("Failed to activate product key {0}, message: {1}",
                                  partialProductKey, exception.Message);
            }
        }

        private static string GetPartialProductKey(IManagementObject productObject)
        {
            return (string) productObject.GetPropertyValue("PartialProductKey");
        }

        /// <summary>
        /// Reversing, taking five characters and reversing back keeps the last five characters,
        /// e.g. "AAAAA-BBBBB-CCCCC-DDDDD-EFGH2" gives "EFGH2". A key shorter than five characters
        /// makes Substring throw, and the exception is not caught here. Matching is
        /// case-insensitive.
        /// </summary>
        private static HashSet<string> GetPartialProductKeys(IEnumerable<string> productKeysToActivate)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var productKeyToActivate in productKeysToActivate)
            {
                var reversed = Reverse(productKeyToActivate);
                var partialProductKey = reversed.Substring(0, 5);
                var unreversed = Reverse(partialProductKey);

                result.Add(unreversed);
            }

            return result;
        }

        private static void InstallOfficeLicense(string wmiClass, object[] parameters)
        {
            InvokeMethod(wmiClass, "InstallLicense", parameters);
        }

        private static void InstallOfficeProductKey(string wmiClass, object[] parameters)
        {
            InvokeMethod(wmiClass, "InstallProductKey", parameters);
        }

        private static void InvokeMethod(string wmiClassName, string methodName, object[] parameters)
        {
            const string scopeStr = @"\\localhost\root\cimv2";
            var productClass = T.Self.CreateManagementClass(scopeStr, wmiClassName);

            // Only the first instance gets the call; the loop keeps going only so that the using
            // block disposes the remaining instances.
            bool first = true;

            foreach (var invokeObject in productClass.GetInstances())
            {
                using (invokeObject)
                {
                    if (!first)
                    {
                        continue;
                    }

                    first = false;
                    SafeInvokeMethod(methodName, parameters, invokeObject);
                }
            }
        }

        private static void SafeInvokeMethod(string methodName, object[] parameters, IManagementObject invokeObject)
        {
            try
            {
                // The parameter array is passed unchanged: the license text or the product key
                // wrapped in a one-element array.
                invokeObject.InvokeMethod(methodName, parameters);
            }
            catch (Exception exception)
            {
                logger.WarnFormat("OfficeLicenseInstaller: failed to invoke {0}. Message = {1}", methodName,
                                  exception.Message);
            }
        }

        private static string Reverse(string str)
        {
            char[] array = str.ToCharArray();
            Array.Reverse(array);
            return new String(array);
        }
    }
}
