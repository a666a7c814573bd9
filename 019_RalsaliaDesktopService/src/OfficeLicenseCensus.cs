/*
 * Lists Office licenses with a nonzero LicenseStatus by running WMI queries. The OSPP product
 * class is always queried. The SPP product class, filtered to names containing "Office ", is added
 * on Windows 8 or later. Each query's results are appended in that order. A query that throws
 * contributes nothing. An object whose properties cannot be read is skipped. Failures are only
 * logged at trace level, so Collect returns an array, possibly empty, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class OfficeLicenseCensus
    {
        private const string OsppString = "select Name,Description,LicenseStatus,PartialProductKey from OfficeSoftwareProtectionProduct where LicenseStatus<>0";
        private const string SppQueryString = "select Name,Description,LicenseStatus,PartialProductKey from SoftwareLicensingProduct where Name LIKE \"%Office %\" AND LicenseStatus<>0";
        private const int ErrorShutdownInProgress = unchecked((int)0x8007045B);
        private static ILogger logger = LogFactory.GetLogger(typeof(OfficeLicenseCensus));

        public static OfficeLicenseStatus[] Collect()
        {
            List<OfficeLicenseStatus> result = new List<OfficeLicenseStatus>();

            logger.TraceFormat("Querying Office licenses in OSPP");
            // A failure here is logged and yields an empty list, so the SPP query below still
            // runs.
            result.AddRange(SafeCollectOfficeLicenses(OsppString));

            if (Ralsalia.Common.OsVersionUtils.IsWin8OrLaterAnyBitness(T.Self.GetOsVersion()))
            {
                logger.TraceFormat("Querying Office licenses in SPP");
                result.AddRange(SafeCollectOfficeLicenses(SppQueryString));
            }

            return result.ToArray();
        }

        private static List<OfficeLicenseStatus> SafeCollectOfficeLicenses(string wmiQuery)
        {
            try
            {
                return UnsafeGetOfficeLicense(wmiQuery);
            }
            catch (ManagementException ex)
            {
                // InvalidClass means the WMI class does not exist on this machine, which is logged
                // separately from other WMI failures.
                if (ex.ErrorCode == ManagementStatus.InvalidClass)
                {
                    logger.TraceFormat("No Office licensing WMI class found when running: {0}", wmiQuery);
                }
                else
                {
                    logger.TraceFormat("Failed querying Office license from WMI - ManagementException ({0}), ErrorCode {1}", ex.Message, ex.ErrorCode);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                if (ex.ErrorCode == ErrorShutdownInProgress)
                {
                    logger.TraceFormat("Failed querying Office license from WMI - shutdown in progress: ({0})", ex.Message);
                }
                else
                {
                    logger.TraceFormat("Failed querying Office license from WMI - COM exception ({0}), ErrorCode {1}", ex.Message, ex.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed querying Office license from WMI - other exception (Type: {0}, Message: {1})", ex.GetType(), ex.Message);
            }

            // Reached only after a caught exception; every failure path ends with this empty list.
            return new List<OfficeLicenseStatus>();
        }

        private static List<OfficeLicenseStatus> UnsafeGetOfficeLicense(string wmiQuery)
        {
            List<OfficeLicenseStatus> result = new List<OfficeLicenseStatus>();

            ManagementScope scope = T.Self.CreateManagementScope();
            AddOfficeLicensesFromWmiQuery(scope, wmiQuery, result);

            return result;
        }

        private static void AddOfficeLicensesFromWmiQuery(ManagementScope scope, string queryString, List<OfficeLicenseStatus> result)
        {
            ICollection<IWMIObject> objects = T.Self.ExecuteWMIQuery(scope, queryString);
            foreach (IWMIObject wmiObject in objects)
            {
                // Each WMI object is disposed as soon as its properties are read, even if reading
                // them fails.
                using (wmiObject)
                {
                    SafeAddOfficeLicense(result, wmiObject);
                }
            }
        }

        private static void SafeAddOfficeLicense(List<OfficeLicenseStatus> result, IWMIObject wmiObject)
        {
            try
            {
                string name = (string)wmiObject.GetPropertyValue("Name");
                string description = (string)wmiObject.GetPropertyValue("Description");
                // LicenseStatus comes back boxed as uint, so it must be unboxed as uint before
                // converting to int; a direct int unbox would throw InvalidCastException.
                int status = (int)(uint)wmiObject.GetPropertyValue("LicenseStatus");
                String partialProductKey = (String)wmiObject.GetPropertyValue("PartialProductKey");
                
                // Built only after all four properties are read, so a failure on any of them
                // leaves nothing partial in the list.
                result.Add(new OfficeLicenseStatus() { Name = name, Description = description, Status = status, PartialProductKey = partialProductKey });
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed querying Office license from WMI ({0})", ex.Message);
            }
        }
    }
}
