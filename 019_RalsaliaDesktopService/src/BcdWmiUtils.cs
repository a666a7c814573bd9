/*
 * Reads and deletes the system boot configuration store through WMI. GetBootableOsVolumePath opens
 * the store and reads the boot manager object's default-object element to get an OS entry GUID. It
 * then reads that entry's OS device element to get the volume path. DeleteLiveBcdStore deletes the
 * system store and reports any failure as false. Objects are addressed by a BcdObject path built
 * from an object id and an empty store file path.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class BcdWmiUtils : IBcdWmiUtils
    {
        /// <summary>
        /// {0} takes a BCD object id: first the boot manager id, later the OS GUID read from it.
        /// </summary>
        private const string WmiPathFormat = "root\\WMI:BcdObject.Id=\"{0}\",StoreFilePath=\"\"";
        private const string GetElementMethodName = "GetElement";
        private const string InParamsPropertyName = "Type";

        private const string OsElementPropertyName = "Element";
        private const string OsElementGuidPropertyName = "Id";

        private const string OsDevicePropertyName = "Device";
        private const string OsDevicePathPropertyName = "Path";

        private const string BcdStoreClassName = "BcdStore";
        private const string OpenBcdStoreMethodName = "OpenStore";
        private const string DeleteSystemStoreMethodName = "DeleteSystemStore";
        private const string DefaultBcdStorePath = "";

        private const string BcdBootMgrId = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        /// <summary>
        /// Element types passed to GetElement: the first is read from the boot manager, the second
        /// from the OS entry.
        /// </summary>
        private const uint BcdBootMgrDefaultObjectType = 0x23000003;
        private const uint BcdOsDeviceType = 0x11000001;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BcdWmiUtils));

        public string GetBootableOsVolumePath()
        {
            // The store must open first; otherwise a plain Exception is thrown and no element is
            // read.
            if (!IsBcdStoreAvailable())
            {
                throw new Exception("Could not find BCD store in default path");
            }
            logger.InfoFormat("Found BCD store in default path");

            // The GUID from the first lookup becomes the object id for the second lookup.
            string osGuid = UnsafeGetBootableOsGuid();
            return GetOsVolumePath(osGuid);
        }

        private bool IsBcdStoreAvailable()
        {
            IManagementClass bcdManagementClass = T.Self.CreateManagementClass("root\\WMI", BcdStoreClassName);
            // The method result is unboxed to bool, so a non-boolean return throws
            // InvalidCastException.
            return (bool)bcdManagementClass.InvokeMethod(OpenBcdStoreMethodName, new object[] { DefaultBcdStorePath });
        }

        private string UnsafeGetBootableOsGuid()
        {
            string wmiPath = GetWmiPathForBcdElement(BcdBootMgrId);
            using (IManagementObject managementObject = GetWmiManagementObject(wmiPath))
            {
                using (IWMIObject bcdBootMgrObject = GetBcdWmiProperty(
                    managementObject, BcdBootMgrDefaultObjectType))
                {
                    return ExtractOsGuid(bcdBootMgrObject);
                }
            }
        }

        private static string GetWmiPathForBcdElement(string wmiPathFormatValue)
        {
            return string.Format(WmiPathFormat, wmiPathFormatValue);
        }

        private static IManagementObject GetWmiManagementObject(string wmiPath)
        {
            System.Management.ManagementScope managementScope = T.Self.CreateManagementScope("root\\WMI");
            return T.Self.CreateManagementObject(managementScope, wmiPath);
        }

        /// <summary>
        /// Builds the GetElement input with the element type in its Type property. The invocation's
        /// success flag is only logged, and the out result is returned either way. The caller
        /// disposes the returned object.
        /// </summary>
        private static IWMIObject GetBcdWmiProperty(IManagementObject managementObject, uint bcdWmiPropertyName)
        {
            IWMIObject result;
            using (IWMIObject inParams = managementObject.GetMethodParameters(GetElementMethodName))
            {
                inParams.SetPropertyValue(InParamsPropertyName, bcdWmiPropertyName);
                bool methodInvoked = (bool)managementObject.InvokeMethod(GetElementMethodName, inParams, out result);
                logger.TraceFormat("Getting BCD element 0x{0:X} succeeded? {1}", bcdWmiPropertyName, methodInvoked);
            }
            return result;
        }

        private static string ExtractOsGuid(IWMIObject bcdBootMgrObject)
        {
            // The boot manager element's Element property is itself an object whose Id is the OS
            // GUID.
            using (IWMIObject bcdOsElementObject = T.Self.CreateWmiObject(bcdBootMgrObject.GetPropertyValue(OsElementPropertyName)))
            {
                return (string)bcdOsElementObject.GetPropertyValue(OsElementGuidPropertyName);
            }
        }

        private string GetOsVolumePath(string osGuid)
        {
            string wmiPath = GetWmiPathForBcdElement(osGuid);
            using (IManagementObject managementObject = GetWmiManagementObject(wmiPath))
            {
                using (IWMIObject bcdDeviceObject = GetBcdWmiProperty(
                    managementObject, BcdOsDeviceType))
                {
                    return ExtractVolumePath(bcdDeviceObject);
                }
            }
        }

        /// <summary>
        /// A missing store counts as success. Any exception, including one thrown while opening the
        /// store, is logged and returns false.
        /// </summary>
        public bool DeleteLiveBcdStore()
        {
            try
            {
                if (!IsBcdStoreAvailable())
                {
                    return true;
                }
                return LiveBcdCleanup();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Exception while trying to cleanup live BCD store. Error: {0}", ex.Message);
                return false;
            }
        }

        private static bool LiveBcdCleanup()
        {
            IManagementClass bcdManagementClass = T.Self.CreateManagementClass("root\\WMI", BcdStoreClassName);
            // DeleteSystemStore is called with no arguments, and its boxed result is unboxed to
            // bool.
            bool cleanupSucceeded = (bool)bcdManagementClass.InvokeMethod(DeleteSystemStoreMethodName, new object[] { });
            logger.DebugFormat("Live BCD store cleanup succeeded? {0}", cleanupSucceeded);
            return cleanupSucceeded;
        }

        private static string ExtractVolumePath(IWMIObject bcdDeviceObject)
        {
            // The path sits two levels down: the Element property holds an object whose Device
            // property holds the object with Path.
            using (IWMIObject deviceElementObject = T.Self.CreateWmiObject(bcdDeviceObject.GetPropertyValue(OsElementPropertyName)))
            {
                using (IWMIObject deviceObject = T.Self.CreateWmiObject(deviceElementObject.GetPropertyValue(OsDevicePropertyName)))
                {
                    return (string)deviceObject.GetPropertyValue(OsDevicePathPropertyName);
                }
            }
        }
    }
}
