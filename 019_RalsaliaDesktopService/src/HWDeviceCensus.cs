/*
 * Builds a list of plug-and-play device records from a WMI query of every Win32_PnPEntity
 * instance. Each record also gets identifier lists from the device's registry key under
 * SYSTEM\CurrentControlSet\Enum, and class names translated from its class GUID. Failures are
 * contained at three levels. A failed query yields an empty list, a failing device is logged and
 * left out, and a failing property or registry read leaves just that field null or at its default.
 * Each WMI object is disposed right after its record is built.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class HWDeviceCensus
    {
        /// <summary>
        /// Never throws: any exception from the query path is swallowed and an empty list comes
        /// back, so a caller sees the same result for "no devices" and "query failed"; only the log
        /// tells them apart.
        /// </summary>
        public List<HWDevice> HWDeviceList()
        {
            try
            {
                return UnsafeHWDeviceList();
            }
            catch (Exception ex)
            {
                // Once the quit event is set, the failure is not logged, so errors raised while
                // the service is shutting down stay out of the trace.
                if (!T.Self.GetQuitEvent().IsQuitEventSet())
                {
                    logger.TraceFormat("Failed to collect HWDeviceList: {0}", ex);
                }

                return new List<HWDevice>();
            }
        }

        private List<HWDevice> UnsafeHWDeviceList()
        {
            var scope = T.Self.CreateManagementScope();
            var query = string.Format(@"select * from {0}", "Win32_PnPEntity");

            var wmiObjects = T.Self.ExecuteWMIQuery(scope, query);
            var result = new List<HWDevice>();
            foreach (var wmiObject in wmiObjects)
            {
                // Disposing inside the loop releases each WMI object as soon as its fields are
                // copied, before the next one is read.
                using (wmiObject)
                {
                    SafeAddHWDevice(result, wmiObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Catching here drops only the failing device, so one bad entry does not cost the rest of
        /// the list.
        /// </summary>
        private void SafeAddHWDevice(List<HWDevice> devices, IWMIObject wmiObject)
        {
            try
            {
                devices.Add(GetHWDevice(wmiObject));
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to add HWDevice: {0}", ex);
            }
        }

        private HWDevice GetHWDevice(IWMIObject wmiObject)
        {
            // SafeGetPropertyValue yields null on failure, and null casts to string without error;
            // a property whose value is not a string throws InvalidCastException here, which
            // SafeAddHWDevice catches, dropping the whole device.
            var result = new HWDevice
                {
                    ClassGuid = (string) SafeGetPropertyValue(wmiObject, "ClassGuid"),
                    Name = (string) SafeGetPropertyValue(wmiObject, "Name"),
                    Description = (string) SafeGetPropertyValue(wmiObject, "Description"),
                    PNPDeviceID = (string) SafeGetPropertyValue(wmiObject, "PNPDeviceID"),
                    Manufacturer = (string) SafeGetPropertyValue(wmiObject, "Manufacturer"),
                    Service = (string) SafeGetPropertyValue(wmiObject, "Service"),
                    Status = (string) SafeGetPropertyValue(wmiObject, "Status")
                };

            // A null key is allowed here: using skips Dispose for null, and SafeGetValue returns
            // null for it, so both ID fields stay null.
            using (var deviceRegKey = SafeOpenEnum(result.PNPDeviceID))
            {
                result.CompatibleID = SafeGetValue(deviceRegKey, "CompatibleIDs");
                result.HardwareID = SafeGetValue(deviceRegKey, "HardwareID");
            }

            PopulateNonNullableProperties(wmiObject, result);
            PopulateClassNames(result);

            return result;
        }

        /// <summary>
        /// Joins the device ID onto SYSTEM\CurrentControlSet\Enum with PathUtils.FullPath and opens
        /// it read-only; any failure is logged as a warning and turned into null instead of an
        /// exception.
        /// </summary>
        private INativeKey SafeOpenEnum(string path)
        {
            try
            {
                return
                    T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                                         PathUtils.FullPath("SYSTEM\\CurrentControlSet\\Enum", path),
                                         Win32Defs.RegSAM.Read);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to open registry key: {0}, {1}", path, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a read failure, so callers cannot tell the
        /// two apart; a successful read is converted with NativeRegistryValue.AsMultiString.
        /// </summary>
        private string[] SafeGetValue(INativeKey subKey, string valueName)
        {
            if (subKey == null)
            {
                return null;
            }

            try
            {
                NativeRegistryValue native = subKey.GetValue(valueName);
                return NativeRegistryValue.AsMultiString(native);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to read registry value: {0}, {1}", valueName, ex);
                return null;
            }
        }

        /// <summary>
        /// Each config-manager field is assigned only when its read succeeded; otherwise it keeps
        /// the value HWDevice starts with.
        /// </summary>
        private void PopulateNonNullableProperties(IWMIObject wmiObject, HWDevice result)
        {
            bool specified;
            uint errorCode = 0;
            SafeGetPropertyValue(wmiObject, "ConfigManagerErrorCode", ref errorCode, out specified);
            if (specified)
            {
                result.ConfigManagerErrorCode = errorCode;
            }

            bool userConfigs = false;
            SafeGetPropertyValue(wmiObject, "ConfigManagerUserConfig", ref userConfigs, out specified);
            if (specified)
            {
                result.ConfigManagerUserConfig = userConfigs;
            }
        }

        private object SafeGetPropertyValue(IWMIObject wmiObject, string name)
        {
            try
            {
                return wmiObject.GetPropertyValue(name);
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed to add property {0}. exception: {1}", name, ex);
                return null;
            }
        }

        /// <summary>
        /// specified is set to true before the read so the out parameter is assigned on every path,
        /// and the catch resets it. The cast is an unboxing for value types: a null or differently
        /// typed value throws, which lands in the catch and leaves value unchanged.
        /// </summary>
        private void SafeGetPropertyValue<K>(IWMIObject wmiObject, string name, ref K value, out bool specified)
        {
            try
            {
                specified = true;
                value = (K) wmiObject.GetPropertyValue(name);
            }
            catch (Exception ex)
            {
                specified = false;
                logger.TraceFormat("Failed to add property {0}. exception: {1}", name, ex);
            }
        }

        /// <summary>
        /// ClassGuid may be null here if its WMI read failed; the translated names are copied as
        /// returned, whatever they are.
        /// </summary>
        private void PopulateClassNames(HWDevice result)
        {
            string className, classDescription;
            T.Self.TranslateDeviceClass(result.ClassGuid, out className, out classDescription);
            result.Class = className;
            result.ClassDescription = classDescription;
        }

        /// <summary>
        /// One logger per class, shared by every instance.
        /// </summary>
        private readonly ILogger logger = LogFactory.GetLogger(typeof (HWDeviceCensus));
    }
}
