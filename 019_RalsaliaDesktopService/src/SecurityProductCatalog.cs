/*
 * Queries Windows Security Center through WMI for the display names of enabled antivirus, firewall
 * and antispyware products, and returns them as a SecurityProducts result. Collect picks the WMI
 * namespace by OS major version, then runs each class query through GetProducts. GetProducts
 * disposes every returned object and skips products that are disabled or unreadable. Failures are
 * contained per query and per product, so a bad class or object yields fewer names rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class SecurityProductCatalog
    {
        #region Private members

        [SuppressMessage("Microsoft.Design", "CA1031")]
        private static string[] GetProducts(ManagementScope scope, string className)
        {
            // Any query failure becomes an empty array, so Collect still fills every category.
            try
            {
                string query = string.Format("select * from {0}", className);
                ICollection<IWMIObject> wmiObjects = Self.ExecuteWMIQuery(scope, query);
                return GetAndDisposeProducts(wmiObjects);
            }
            catch (Exception ex)
            {
                Self.GetQuitEvent().CheckQuitEvent();
                logger.WarnFormat("Failed to get WMI {0} {1} : {2}", className, "displayName", ex.Message);
                return new string[]{};
            }
        }

        private static string[] GetAndDisposeProducts(IEnumerable<IWMIObject> products)
        {
            List<string> result = new List<string>();
            foreach (IWMIObject product in products)
            {
                // The using disposes each WMI object even when reading its name fails, because
                // SafeAddProductNameIfNeeded catches that failure.
                using (product)
                {
                    SafeAddProductNameIfNeeded(product, result);
                }
            }
            return result.ToArray();
        }

        [SuppressMessage("Microsoft.Design", "CA1031")]
        private static void SafeAddProductNameIfNeeded(IWMIObject product, List<string> result)
        {
            try
            {
                // On major version 5 the state test is skipped and every product is listed.
                if (!IsXp() && IsDisabled(product))
                {
                    // XP doesn't provide a property: to determine whether or not the Security Product is enabled.
                    return;
                }
                // A product whose name or state cannot be read is dropped by the catch below
                // rather than ending the loop.
                result.Add((string)product.GetPropertyValue("displayName"));
            }
            catch (Exception ex)
            {
                Self.GetQuitEvent().CheckQuitEvent();
                logger.WarnFormat("Failed to get WMI property {0}, {1}", "displayName", ex.Message);
                // ignore
            }
        }

        private static bool IsDisabled(IWMIObject product)
        {
            uint productState = (uint)product.GetPropertyValue("productState");
            // Only bits 8 to 15 are compared. For example, a state of 0x00040100 masks to 0x0100
            // and counts as disabled, while 0x00041100 masks to 0x1100 and does not. A value that
            // is not a uint throws, and the caller skips the product.
            return (productState & 0x0000FF00) == 0x00000100;
        }

        private static bool IsXp()
        {
            return Self.GetOsVersion().Version.Major == 5; // WinXP SP3 is 5.1
        }

        #endregion

        public static SecurityProducts Collect()
        {
            // According to http://www.opensource.apple.com/source/testcmds/testcmds-2/ccutils/Auxiliary/utility.c
            // XP needs to connect to a different scope
            string scopeLocation = IsXp() ? @"\\localhost\root\SecurityCenter" : @"\\localhost\root\SecurityCenter2";
            // Scope creation is outside any try, so a failure here reaches the caller of Collect.
            ManagementScope scope = Self.CreateManagementScope(scopeLocation);

            SecurityProducts products = new SecurityProducts
            {
                AntiVirusProduct = GetProducts(scope, "AntiVirusProduct"),
                FirewallProduct = GetProducts(scope, "FirewallProduct"),
                AntiSpywareProduct = IsXp() ? new string[0] : GetProducts(scope, "AntiSpywareProduct"),
            };

            return products;
        }

        #region Private members

        private static Ralsalia.Common.Logger.ILogger logger = LogFactory.GetLogger(typeof(SecurityProductCatalog));

        #endregion
    }
}
