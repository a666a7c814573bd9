/*
 * Pulls device and instance identifiers out of ContainerCharacteristics by fixed characteristic
 * names. Each one is normalized so that missing or placeholder values become null. Hardware and
 * BIOS ids are also checked against exclude rules read as XML from the "deviceIdExcludeRules"
 * setting, or against the default rules when that setting is absent or deserializes to null.
 * Unique, instance and source ids go through NormalizeGuidString, which also nulls the all-zero
 * GUID; only unique ids are logged when that happens.
 */
namespace Ralsalia.Common
{
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;

    public class ContainerCharacteristicsUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ContainerCharacteristicsUtils));

        public static string GetHardwareIdFrom(ContainerCharacteristics characteristics)
        {
            // The extracted string is normalized before it is returned, so callers get null rather
            // than a placeholder id.
            string charValue = ContainerCharacteristics.ExtractCharacteristics(
                characteristics,
                "Win32_ComputerSystemProduct.UUID");
            return NormalizeHardwareId(charValue);
        }
        
        private static bool IsKnownMissingId(string id, DeviceIdType type)
        {
            // Rules are looked up and deserialized again on every call, so nothing is cached here
            // between checks.
            DeviceIdExcludeRules rules = null;
            if (ConfigEnvironment.HasConfigString("deviceIdExcludeRules"))
            {
                rules = XmlUtils.XmlDeserializeFromString<DeviceIdExcludeRules>(
                    ConfigEnvironment.GetConfigString("deviceIdExcludeRules"));
            }

            if (rules == null)
            {
                rules = DeviceIdExcludeRules.GetDefaultDeviceIdExcludeList();
            }

            // The exclude list is picked by DeviceIdType before the id is tested against it.
            return rules.GetExcludeIds(type).IsExcluded(id);
        }

        public static bool IsKnownMissingHardwareId(string hardwareId)
        {
            return IsKnownMissingId(hardwareId, DeviceIdType.HardwareId);
        }

        public static string NormalizeHardwareId(string hardwareId)
        {
            // Only null is caught here; an empty string goes on to the exclude check, unlike
            // NormalizeBiosFrom, which tests IsNullOrEmpty.
            if (hardwareId == null || IsKnownMissingHardwareId(hardwareId))
            {
                logger.TraceFormat("Detected missing HardwareId: {0}", hardwareId);
                return null;
            }

            // Ids that pass the checks are handed to BasicStringUtils.NullifyTrimmedEmptyString
            // for the final value.
            return BasicStringUtils.NullifyTrimmedEmptyString(hardwareId);
        }

        public static string GetBiosFrom(ContainerCharacteristics characteristics)
        {
            string charValue = ContainerCharacteristics.ExtractCharacteristics(
                characteristics,
                "Win32_BIOS.SerialNumber");
            return NormalizeBiosFrom(charValue);
        }

        public static bool IsKnwonMissingBiosId(string biosId)
        {
            return IsKnownMissingId(biosId, DeviceIdType.BiosId);
        }

        public static string NormalizeBiosFrom(string biosId)
        {
            // Null and empty ids both return null before the exclude rules are read.
            if (string.IsNullOrEmpty(biosId) || IsKnwonMissingBiosId(biosId))
            {
                logger.TraceFormat("Detected missing BiosId: {0}", biosId);
                return null;
            }

            return BasicStringUtils.NullifyTrimmedEmptyString(biosId);
        }

        public static string GetUniqueIdFrom(ContainerCharacteristics characteristics)
        {
            string charValue = ContainerCharacteristics.ExtractCharacteristics(
                characteristics,
                "ClientGeneratedContainerId");
            return NormalizeUniqueId(charValue);
        }

        public static string GetInstanceIdFrom(ContainerCharacteristics characteristics)
        {
            string charValue = ContainerCharacteristics.ExtractCharacteristics(
                characteristics,
                "RvmInstanceId");
            return NormalizeRvmInstanceId(charValue);
        }

        public static string GetRvmSourceIdFrom(ContainerCharacteristics characteristics)
        {
            string charValue = ContainerCharacteristics.ExtractCharacteristics(
                characteristics,
                "RvmSourceId");
            // Source ids share the instance-id normalization, which does not log.
            return NormalizeRvmInstanceId(charValue);
        }

        public static string NormalizeUniqueId(string uniqueId)
        {
            return NormalizeGuidString(uniqueId, true);
        }

        public static string NormalizeRvmInstanceId(string uniqueId)
        {
            return NormalizeGuidString(uniqueId, false);
        }

        private static string NormalizeGuidString(string uniqueId, bool enableLogging)
        {
            // enableLogging only controls the trace messages; the returned value is the same
            // either way.
            if (string.IsNullOrEmpty(uniqueId))
            {
                if (enableLogging)
                {
                    logger.TraceFormat("Detected missing null or empty UniqueID: {0}", uniqueId);
                }

                return null;
            }

            // Whitespace is trimmed before comparing, so " 00000000-0000-0000-0000-000000000000 "
            // also returns null.
            if (BasicStringUtils.Equals(uniqueId.Trim(), "00000000-0000-0000-0000-000000000000"))
            {
                if (enableLogging)
                {
                    logger.TraceFormat("Detected missing empty UniqueID: {0}", uniqueId);
                }
                
                return null;
            }

            return BasicStringUtils.NullifyTrimmedEmptyString(uniqueId);
        }
    }
}
