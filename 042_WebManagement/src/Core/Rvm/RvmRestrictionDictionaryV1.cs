using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Rvm;

namespace Web.Common.RVM
{
    /// <summary>
    /// The policy dictionary of REST API version 1: the policy values of RvmRestrictionSettings as
    /// RvmRestrictionDictionary text, one key = "value" line per value, keyed by the settings
    /// member's name (the client's own key names are not in the tree). Booleans are "1" or "0",
    /// dates are seconds since 1970, text is escaped. The USB restriction and certificate lists
    /// are not carried.
    /// </summary>
    public class RvmRestrictionDictionaryV1
    {
        private readonly IDictionary<string, string> values;

        public RvmRestrictionDictionaryV1(RvmRestrictionSettings settings)
        {
            var dictionary = new RvmRestrictionDictionary()
                .Add("ExpirationDate", settings.ExpirationDate)
                .Add("ActivationDate", settings.ActivationDate)
                .Add("UsbPorts", settings.UsbPorts)
                .Add("AllowSharedFoldersSetting", settings.AllowSharedFoldersSetting)
                .Add("AllowChangeMemoryAndCpuSettings", settings.AllowChangeMemoryAndCpuSettings)
                .Add("AllowFileCopyOperations", settings.AllowFileCopyOperations)
                .Add("AllowFileDragDropOperations", settings.AllowFileDragDropOperations)
                .Add("AllowMultipleInstances", settings.AllowMultipleInstances)
                .Add("AllowOptimizeCpuAndMemory", settings.AllowOptimizeCpuAndMemory)
                .Add("RequirePasswordChange", settings.RequirePasswordChange)
                .Add("PowerOnPasswordToAd", settings.PowerOnPasswordToAd)
                .Add("ServerPolling", settings.ServerPolling)
                .Add("ServerPollingUnits", (int)settings.ServerPollingUnits)
                .Add("CacheLifetime", settings.CacheLifetime)
                .Add("ServerUrl", settings.ServerUrl)
                .Add("ExpirationMessage", settings.ExpirationMessage)
                .Add("ShowWarningMessage", settings.ShowWarningMessage)
                .Add("WarningMessageText", settings.WarningMessageText)
                .Add("WarningMessageTime", settings.WarningMessageTime)
                .Add("Version", settings.Version)
                .Add("Revoked", settings.Revoked)
                .Add("Wiped", settings.Wiped)
                .Add("LastPolicyUpdateTime", settings.LastPolicyUpdateTime)
                .Add("HasDjoin", settings.HasDjoin)
                .Add("AllowVirtualSwitch", settings.AllowVirtualSwitch)
                .Add("ConnectionType", settings.ConnectionType)
                .Add("MacAddress", settings.MacAddress);
            values = dictionary.GetDictionary();
        }

        public RvmRestrictionDictionaryV1(string dictionaryString)
        {
            var dictionary = new RvmRestrictionDictionary();
            dictionary.FromString(dictionaryString);
            values = dictionary.GetDictionary();
        }

        /// <summary>
        /// A new restriction holding the values the text names; a value it leaves out, or that
        /// does not parse, keeps the restriction's default.
        /// </summary>
        public RvmRestriction GetRestriction()
        {
            var restriction = new RvmRestriction();
            string value;
            if (values.TryGetValue("ExpirationDate", out value)) restriction.ExpirationDate = RvmRestrictionDictionary.SecondsStringToDateTime(value);
            if (values.TryGetValue("ActivationDate", out value)) restriction.ActivationDate = RvmRestrictionDictionary.SecondsStringToDateTime(value);
            restriction.UsbPorts = (int)GetLong("UsbPorts", restriction.UsbPorts);
            restriction.AllowSharedFoldersSetting = GetBool("AllowSharedFoldersSetting", restriction.AllowSharedFoldersSetting);
            restriction.AllowChangeMemoryAndCpuSettings = GetBool("AllowChangeMemoryAndCpuSettings", restriction.AllowChangeMemoryAndCpuSettings);
            restriction.AllowFileCopyOperations = GetBool("AllowFileCopyOperations", restriction.AllowFileCopyOperations);
            restriction.AllowFileDragDropOperations = GetBool("AllowFileDragDropOperations", restriction.AllowFileDragDropOperations);
            restriction.AllowMultipleInstances = GetBool("AllowMultipleInstances", restriction.AllowMultipleInstances);
            restriction.AllowOptimizeCpuAndMemory = GetBool("AllowOptimizeCpuAndMemory", restriction.AllowOptimizeCpuAndMemory);
            restriction.RequirePasswordChange = GetBool("RequirePasswordChange", restriction.RequirePasswordChange);
            restriction.PowerOnPasswordToAd = GetBool("PowerOnPasswordToAd", restriction.PowerOnPasswordToAd);
            restriction.ServerPolling = GetLong("ServerPolling", restriction.ServerPolling);
            restriction.ServerPollingUnits = (TimeUnit)GetLong("ServerPollingUnits", (long)restriction.ServerPollingUnits);
            restriction.CacheLifetime = (int)GetLong("CacheLifetime", restriction.CacheLifetime);
            restriction.ServerUrl = GetString("ServerUrl", restriction.ServerUrl);
            restriction.ExpirationMessage = GetString("ExpirationMessage", restriction.ExpirationMessage);
            restriction.ShowWarningMessage = GetBool("ShowWarningMessage", restriction.ShowWarningMessage);
            restriction.WarningMessageText = GetString("WarningMessageText", restriction.WarningMessageText);
            long? warningTime = GetNullableLong("WarningMessageTime", restriction.WarningMessageTime);
            restriction.WarningMessageTime = warningTime.HasValue ? (int?)warningTime.Value : null;
            restriction.Version = (int)GetLong("Version", restriction.Version);
            restriction.Revoked = GetBool("Revoked", restriction.Revoked);
            restriction.Wiped = GetBool("Wiped", restriction.Wiped);
            if (values.TryGetValue("LastPolicyUpdateTime", out value)) restriction.LastPolicyUpdateTime = RvmRestrictionDictionary.SecondsStringToDateTime(value);
            restriction.HasDjoin = GetBool("HasDjoin", restriction.HasDjoin);
            restriction.AllowVirtualSwitch = GetBool("AllowVirtualSwitch", restriction.AllowVirtualSwitch);
            restriction.ConnectionType = (int)GetLong("ConnectionType", restriction.ConnectionType);
            restriction.MacAddress = GetNullableLong("MacAddress", restriction.MacAddress);
            return restriction;
        }

        public override string ToString()
        {
            return RvmRestrictionDictionary.ToString(values);
        }

        private bool GetBool(string key, bool current)
        {
            string value;
            return values.TryGetValue(key, out value) ? value == "1" : current;
        }

        private long GetLong(string key, long current)
        {
            string value;
            long result;
            return values.TryGetValue(key, out value) && long.TryParse(value, out result) ? result : current;
        }

        /// <summary>
        /// An empty value is null, as RvmRestrictionDictionary writes a null.
        /// </summary>
        private long? GetNullableLong(string key, long? current)
        {
            string value;
            if (!values.TryGetValue(key, out value))
            {
                return current;
            }
            long result;
            return long.TryParse(value, out result) ? result : (long?)null;
        }

        /// <summary>
        /// Undoes RvmRestrictionDictionary.EscapedString: the newline marker first, then the pipe,
        /// so an escaped literal "|0A" stays as it was. An empty value is null.
        /// </summary>
        private string GetString(string key, string current)
        {
            string value;
            if (!values.TryGetValue(key, out value))
            {
                return current;
            }
            return string.IsNullOrEmpty(value) ? null : value.Replace("|0A", "\n").Replace("|7C", "|");
        }
    }
}
