/*
 * Resolves a logical characteristic name, such as "MAC", to values carried in a
 * SingleCharacteristic array: the two dictionaries give a prefix and a suffix, and any entry whose
 * Name starts with the prefix and ends with the suffix matches. ExtractSingleCharacteristic
 * returns the first match and ExtractMultipleCharacteristic returns every match, and both
 * normalize each raw value through Parse. The dictionaries are shared static state read by every
 * lookup, so a key added to prefix must also be added to suffix.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf {
    /// <summary>
    /// Static class which holds prefixes and suffixes of binder characteristics.
    /// </summary>
    public static class CharacteristicsNames {

        #region fields

        /// <summary>
        /// Keyed by logical name; the value is the start a matching entry's Name must have. The
        /// StartsWith check is case-sensitive, so "win32_" and "Win32_" are different prefixes.
        /// </summary>
        public static Dictionary<String, String> prefix = new Dictionary<String, String>()
        {
            //Computer
            {"ComputerUUID", "Win32_ComputerSystemProduct"},
            {"ComputerSerialNumber", "Win32_ComputerSystemProduct"},
            {"ComputerVendor", "Win32_ComputerSystemProduct"},
            {"ComputerModel", "Win32_ComputerSystemProduct"},
            {"ComputerVersion", "Win32_ComputerSystemProduct"},
            {"BIOSVersion", "Win32_BIOS"},
            {"ComputerHALType", "Win32_PNPEntity"},
            //Processor
            {"ProcessorName", "CIM_Processor"},
            {"LogicalProcessors", "win32_ComputerSystem"},
            {"PhysicalProcessors", "win32_ComputerSystem"},
            {"PhysicalMemory", "win32_ComputerSystem"},
            //Machine
            {"MachineName", "win32_ComputerSystem"},
            {"Domainmember", "win32_ComputerSystem"},
            {"Domain", "win32_ComputerSystem"},
            {"MachineTimeZone", "win32_ComputerSystem"},
            {"DaylightSavingsTime", "win32_ComputerSystem"},
            {"TimeZoneNameStandard", "Win32_TimeZone"},
            {"TimeZoneNameDaylightSavings", "Win32_TimeZone"},
            //OS
            {"OSName", "CIM_OperatingSystem"},
            {"OSVersion", "CIM_OperatingSystem"},
            {"OSLocale", "CIM_OperatingSystem"},
            {"OSServicePack", "CIM_OperatingSystem"},
            //Devices
            {"VideoController", "Win32_VideoController"},
            {"IDEController", "Win32_IDEController"},
            {"SCSIController", "Win32_SCSIController"},
            {"SoundDevicePack", "Win32_SoundDevice"},
            {"Model", "Win32_NetworkAdapter"},
            {"MAC", "Win32_NetworkAdapter"},
            //Laptop
            {"Laptop", "Win32_Battery"},
            //Product
            {"OSProductType", "Win32_OperatingSystem"}
        };

        /// <summary>
        /// Keyed like prefix; the value is the ending a matching entry's Name must have, e.g.
        /// "win32_ComputerSystem.TotalPhysicalMemory" matches "PhysicalMemory".
        /// </summary>
        public static Dictionary<String, String> suffix = new Dictionary<String, String>() {
        //Computer
        {"ComputerUUID", ".UUID"},
        {"ComputerSerialNumber", ".IdentifyingNumber"},
        {"ComputerVendor", ".Vendor"},
        {"ComputerModel", ".Name"},
        {"ComputerVersion", ".Version"},
        {"BIOSVersion", ".SMBIOSBIOSVersion"},
        {"ComputerHALType", ".Caption"},
        //Processor
        {"ProcessorName", ".Name"},
        {"LogicalProcessors", ".NumberOfLogicalProcessors"},
        {"PhysicalProcessors", ".NumberOfProcessors"},
        {"PhysicalMemory", ".TotalPhysicalMemory"},
        //Machine
        {"MachineName", ".Name"},
        {"Domainmember", ".PartOfDomain"},
        {"Domain", ".Domain"},
        {"MachineTimeZone", ".CurrentTimeZone"},
        {"DaylightSavingsTime", ".DaylightInEffect"},
        {"TimeZoneNameStandard", ".StandardName"},
        {"TimeZoneNameDaylightSavings", ".DaylightName"},
        //OS
        {"OSName", ".Name"},
        {"OSVersion", ".Version"},
        {"OSLocale", ".Locale"},
        {"OSServicePack", ".CSDVersion"},
        //Devices
        {"VideoController", ".Caption"},
        {"IDEController", ".Caption"},
        {"SCSIController", ".Caption"},
        {"SoundDevicePack", ".Caption"},
        {"Model", ".Caption"},
        {"MAC", ".MACAddress"},
        //Laptop
        {"Laptop", ".Name"},
        //Product
        {"OSProductType", ".ProductType"}
    };
        #endregion

        #region methods
        public static String ExtractSingleCharacteristic(String name, SingleCharacteristic[] characteristics)
        {
            // Only prefix is checked for the key; suffix[name] below throws KeyNotFoundException
            // if suffix lacks it.
            if(!prefix.ContainsKey(name) || characteristics == null) {
                return string.Empty;
            }
            // Array order decides which entry wins when several match.
            foreach(SingleCharacteristic names in characteristics) {
                if(names.Name.StartsWith(prefix[name]) && names.Name.EndsWith(suffix[name], StringComparison.Ordinal)) {
                    String element = names.Value;
                    // Returns on the first match; later matching entries are ignored.
                    return Parse(name, element);
                }
            }            
            // Reached for an array with no matching entry, including an empty array.
            return string.Empty;
            
        }

        public static IList<String> ExtractMultipleCharacteristic(String name, SingleCharacteristic[] characteristics)
        {
            // Never null: an unknown name, a null array or no match all give an empty list.
            IList<String> elements = new List<String>();
            if (!prefix.ContainsKey(name) || characteristics == null) {
	            return elements;
            }
            // Results keep array order; CharacteristicEthernetConverter pairs Model and MAC lists
            // by index, so both must come out in the same entry order.
            foreach(SingleCharacteristic names in characteristics) {
                if(names.Name.StartsWith(prefix[name]) && names.Name.EndsWith(suffix[name], StringComparison.Ordinal)) {
                    String element = names.Value;
                    elements.Add(Parse(name, element));
                        
                }
            }
            return elements;
        }

        private static String Parse(String name, String value) {
            // Turns the raw value into "True" or "False": True when a value exists and does not
            // contain "*No instances", ignoring case.
            if(StringUtils.EqualsIgnoreCase(name, ManagementStrings.Laptop())) {
                return (value != null && !StringUtils.ContainsIgnoreCase(value, "*No instances")).ToString();
            }
            if(StringUtils.EqualsIgnoreCase(name, "OSName") && value != null) {
                // Keeps only the text before the first '|', e.g. "A|B|C" gives "A"; a value with
                // no '|' is returned whole.
                return value.Split('|')[0];
            }
            // A null value or the "*Missing Field" marker becomes an empty string, so callers can
            // test for missing data with String.IsNullOrEmpty.
            if (value != null && !StringUtils.Equals(value, "*Missing Field"))
            {
                return value;
            }
            return string.Empty;
        }

        #endregion
    }
}
