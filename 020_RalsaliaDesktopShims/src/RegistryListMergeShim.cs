/*
 * Reacts to three registry events (a layer delta, a BI merge and a superimpose merge) for hives
 * whose logical path ends in \system or \software, and ignores every other hive. Each handler
 * classifies the hive and fetches that hive's RegistryHive section from the policy's BiRules. It
 * then loops over the section's multi-string and delimiter-separated entries. For each entry it
 * reads the value's registry type where needed and passes the key path, value name and prefixes to
 * the matching T.Self call. When the section reports IsSoftwareHive, each entry is repeated under
 * a \Wow6432Node key path. Apart from the logger the class keeps no state, so calls need no set
 * order.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using NativeRegistryValue = Ralsalia.Desktop.Common.NativeRegistryValue;
using PathUtils = Ralsalia.Common.PathUtils;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// All three hook interfaces follow the same pattern: classify the hive, look up the policy
    /// section, then dispatch per value. The handlers differ in which prefixes they forward and in
    /// which prefix supplies the registry type of delimited values.
    /// </summary>
    public class RegistryListMergeShim : IOnLayerRegistryDelta,
                                         IOnBiRegistryMerge,
                                         IOnSuperimposeRegistryMerge
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof (RegistryListMergeShim));

        /// <summary>
        /// Unknown is returned for any path not ending in \system or \software, and each handler
        /// stops on it. As a result, GetRegistryHive's null default is never reached from these
        /// handlers.
        /// </summary>
        private enum HiveType
        {
            System,
            Software,
            Unknown
        }

        /// <summary>
        /// The logical path only picks the hive type; the pre and post prefixes are what locate the
        /// keys for each listed value.
        /// </summary>
        public void OnLayerRegistryDelta(string logicalPath, string preKeyPrefix, string postKeyPrefix)
        {
            logger.DebugFormat("OnLayerRegistryDelta (Logical Path: {0} Pre: {1} Post: {2})",
                logicalPath, preKeyPrefix, postKeyPrefix);

            var hiveType = GetHiveType(logicalPath);
            if (hiveType == HiveType.Unknown)
            {
                return;
            }
            DeltaAccordingToPolicy(preKeyPrefix, postKeyPrefix, hiveType);
        }

        #region IOnBiRegistryMerge Members

        /// <summary>
        /// The five prefixes go unchanged to every merge call. The log labels patchKeyPrefix as the
        /// new BI and oldKeyPrefix as the old BI, matching the newBiKeyPrefix and oldBiKeyPrefix
        /// names they take further down.
        /// </summary>
        public void OnBiRegistryMerge(string logicalPath,
                                      string originalKeyPrefix,
                                      string patchKeyPrefix,
                                      string changesetKeyPrefix,
                                      string mergedKeyPrefix,
                                      string oldKeyPrefix,
                                      IManifestCatalog manifestCatalog)
        {
            logger.DebugFormat("OnBiRegistryMerge(Logical Path: {0} Original: {1} New BI: {2} Changeset {3} Merged {4} OldBI {5})",
                logicalPath,
                originalKeyPrefix,
                patchKeyPrefix,
                changesetKeyPrefix,
                mergedKeyPrefix,
                oldKeyPrefix);

            var hiveType = GetHiveType(logicalPath);
            if (hiveType == HiveType.Unknown)
            {
                return;
            }
            MergeAccordingToPolicy(originalKeyPrefix, patchKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldKeyPrefix, hiveType);
        }

        #endregion

        #region IOnSuperimposeRegistryMerge Members

        /// <summary>
        /// Only the patch and merged prefixes are needed downstream, and the patch prefix also
        /// supplies each delimited value's registry type.
        /// </summary>
        public void OnSuperimposeRegistryMerge(string logicalPath,
                                               LayerSetContext layerSetContext,
                                               string patchKeyPrefix,
                                               string mergedKeyPrefix,
                                               IManifestCatalog manifestCatalog,
                                               ImageIdentifier imageIdentifier)
        {
            logger.DebugFormat(
                "OnSuperimposeRegistryMerge(Logical Path: {0} Context: {1} Patch: {2} Merged {3} Identifier {4})",
                logicalPath, layerSetContext,
                patchKeyPrefix, mergedKeyPrefix, imageIdentifier);

            var hiveType = GetHiveType(logicalPath);
            if (hiveType == HiveType.Unknown)
            {
                return;
            }
            SuperimposeAccordingToPolicy(patchKeyPrefix, mergedKeyPrefix, hiveType);
        }

        #endregion

        /// <summary>
        /// Multi-string values are merged before delimited ones. Both passes read the same policy
        /// section, which is never null here because the caller has already excluded Unknown.
        /// </summary>
        private static void MergeAccordingToPolicy(string originalKeyPrefix,
                                                   string newBiKeyPrefix,
                                                   string changesetKeyPrefix,
                                                   string mergedKeyPrefix,
                                                   string oldBiKeyPrefix,
                                                   HiveType hiveType)
        {
            var policySection = GetRegistryHive(hiveType);

            MergeMultiStringValuesAccordingToPolicy(originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix, policySection);

            MergeDelimitedStringValuesAccordingToPolicy(originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix, policySection);
        }

        /// <summary>
        /// A null DelimiterSeparatedValuesToMerge list means the policy names no delimited values
        /// for this hive, so the pass is skipped. Each entry is merged first under its own key
        /// path. When the section reports IsSoftwareHive, it is merged again as a copy whose key
        /// path sits under \Wow6432Node, with the same value name, delimiter and trailing-delimiter
        /// flag.
        /// </summary>
        private static void MergeDelimitedStringValuesAccordingToPolicy(string originalKeyPrefix,
                                                                        string newBiKeyPrefix,
                                                                        string changesetKeyPrefix,
                                                                        string mergedKeyPrefix,
                                                                        string oldBiKeyPrefix,
                                                                        RegistryHive policySection)
        {
            var machineDelimited = policySection.DelimiterSeparatedValuesToMerge;
            if (machineDelimited == null)
            {
                return;
            }
            foreach (var delimitedValuePath in machineDelimited)
            {
                MergeDelimiterSeperatedValue(originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix, 
                    delimitedValuePath);

                if (policySection.IsSoftwareHive)
                {
                    var delimitedValuePathWithWow =
                        CloneDelimiterSeparatedValueToMergeWithWowPrefix(delimitedValuePath);

                    MergeDelimiterSeperatedValue(originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix, delimitedValuePathWithWow);

                }
            }
        }

        /// <summary>
        /// The registry type is read from the original prefix and passed along with the delimiter
        /// and AppendDelimiterAtEnd flag. A key or value missing there yields REG_EXPAND_SZ instead
        /// of an exception.
        /// </summary>
        private static void MergeDelimiterSeperatedValue(string originalKeyPrefix,
                                                         string newBiKeyPrefix,
                                                         string changesetKeyPrefix,
                                                         string mergedKeyPrefix,
                                                         string oldBiKeyPrefix,
                                                         RegistryMergeValuePath delimiterSeparatedValueToMerge)
        {
            var valueType = SafeGetValueType(originalKeyPrefix, delimiterSeparatedValueToMerge.KeyPath, delimiterSeparatedValueToMerge.ValueName);
            T.Self.MergeDelimiterSeperatedValue(delimiterSeparatedValueToMerge.KeyPath,
                delimiterSeparatedValueToMerge.ValueName,
                originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix,
                delimiterSeparatedValueToMerge.Delimiter, delimiterSeparatedValueToMerge.AppendDelimiterAtEnd,
                valueType);
        }

        /// <summary>
        /// Unlike the delimited pass, multi-string entries are sent without a value type. Because
        /// only the key path and value name are needed, the \Wow6432Node variant is built inline
        /// from KeyPath instead of through the clone helper.
        /// </summary>
        private static void MergeMultiStringValuesAccordingToPolicy(string originalKeyPrefix,
                                                                    string newBiKeyPrefix,
                                                                    string changesetKeyPrefix,
                                                                    string mergedKeyPrefix, 
                                                                    string oldBiKeyPrefix,
                                                                    RegistryHive policySection)
        {
            var machineMulti = policySection.MultiStringValuesToMerge;
            if (machineMulti == null)
            {
                return;
            }
            foreach (var multiStringValuePath in machineMulti)
            {
                T.Self.MergeMultiString(originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix, multiStringValuePath.KeyPath,
                    multiStringValuePath.ValueName);

                if (policySection.IsSoftwareHive)
                {
                    var keyPath = PathUtils.FullPath(@"\Wow6432Node", multiStringValuePath.KeyPath);
                    T.Self.MergeMultiString(originalKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix, oldBiKeyPrefix, keyPath,multiStringValuePath.ValueName);
                }
            }
        }

        /// <summary>
        /// Same order as the BI merge: multi-string values first, then delimited ones.
        /// </summary>
        private static void SuperimposeAccordingToPolicy(string patchKeyPrefix, string mergedKeyPrefix, HiveType hiveType)
        {
            var policySection = GetRegistryHive(hiveType);

            SuperimposeMultiStringValuesAccordingToPolicy(patchKeyPrefix, mergedKeyPrefix, policySection);

            SuperimposeDelimitedStringValuesAccordingToPolicy(patchKeyPrefix, mergedKeyPrefix, policySection);
        }

        /// <summary>
        /// Follows the BI merge loop but with only the patch and merged prefixes; a null list skips
        /// the pass.
        /// </summary>
        private static void SuperimposeDelimitedStringValuesAccordingToPolicy(string patchKeyPrefix,
                                                                              string mergedKeyPrefix, RegistryHive policySection)
        {
            var machineDelimited = policySection.DelimiterSeparatedValuesToMerge;
            if (machineDelimited == null)
            {
                return;
            }
            foreach (var delimiterSeparatedValueToMerge in machineDelimited)
            {
                SuperimposeDelimiterSeperatedValue(patchKeyPrefix, mergedKeyPrefix, delimiterSeparatedValueToMerge);

                if (policySection.IsSoftwareHive)
                {
                    var delimitedValuePathWithWow = CloneDelimiterSeparatedValueToMergeWithWowPrefix(delimiterSeparatedValueToMerge);
                    SuperimposeDelimiterSeperatedValue(patchKeyPrefix, mergedKeyPrefix, delimitedValuePathWithWow);
                }
            }
        }

        /// <summary>
        /// The value type comes from the patch prefix. The T.Self call takes the merged prefix
        /// before the patch prefix, the reverse of this method's own parameter order.
        /// </summary>
        private static void SuperimposeDelimiterSeperatedValue(string patchKeyPrefix, string mergedKeyPrefix,
                                                                RegistryMergeValuePath delimiterSeparatedValueToMerge)
        {
            var valueType = SafeGetValueType(patchKeyPrefix, delimiterSeparatedValueToMerge.KeyPath, delimiterSeparatedValueToMerge.ValueName);
            T.Self.SuperimposeDelimiterSeperatedValue(delimiterSeparatedValueToMerge.KeyPath,
                delimiterSeparatedValueToMerge.ValueName,
                mergedKeyPrefix, patchKeyPrefix,
                delimiterSeparatedValueToMerge.Delimiter, valueType);
        }

        /// <summary>
        /// Here too the merged prefix goes first and the patch prefix second.
        /// </summary>
        private static void SuperimposeMultiStringValuesAccordingToPolicy(string patchKeyPrefix,
                                                                          string mergedKeyPrefix, RegistryHive policySection)
        {
            var machineMulti = policySection.MultiStringValuesToMerge;
            if (machineMulti == null)
            {
                return;
            }
            foreach (var multiStringValuePath in machineMulti)
            {
                T.Self.SuperimposeMultiString(mergedKeyPrefix, patchKeyPrefix, multiStringValuePath.KeyPath,
                    multiStringValuePath.ValueName);

                if (policySection.IsSoftwareHive)
                {
                    var keyPath = PathUtils.FullPath(@"\Wow6432Node", multiStringValuePath.KeyPath);
                    T.Self.SuperimposeMultiString(mergedKeyPrefix, patchKeyPrefix, keyPath,  multiStringValuePath.ValueName);
                }

            }
        }

        /// <summary>
        /// The delimited pass runs before the multi-string pass, the opposite order from merge and
        /// superimpose.
        /// </summary>
        private static void DeltaAccordingToPolicy(string preKeyPrefix, string postKeyPrefix, HiveType hiveType)
        {
            var policySection = GetRegistryHive(hiveType);
            DeltaDelimiterSeperatedValuesAccordingToPolicy(preKeyPrefix, postKeyPrefix, policySection);
            DeltaMultiStringValuesAccordingToPolicy(preKeyPrefix, postKeyPrefix, policySection);
        }

        /// <summary>
        /// A null list skips the pass. Otherwise each entry is handled under its own key path, and
        /// again under \Wow6432Node when the section reports IsSoftwareHive.
        /// </summary>
        private static void DeltaDelimiterSeperatedValuesAccordingToPolicy(string preKeyPrefix, string postKeyPrefix, RegistryHive policySection)
        {
            var delimitedValueToMergeSection = policySection.DelimiterSeparatedValuesToMerge;
            if (delimitedValueToMergeSection == null)
            {
                return;
            }

            foreach (var delimiterSeparatedValueToMerge in delimitedValueToMergeSection)
            {
                DeltaDelimiterSeperatedValue(preKeyPrefix, postKeyPrefix, delimiterSeparatedValueToMerge);

                if (policySection.IsSoftwareHive)
                {
                    var delimitedValuePathWithWow = CloneDelimiterSeparatedValueToMergeWithWowPrefix(delimiterSeparatedValueToMerge);
                    DeltaDelimiterSeperatedValue(preKeyPrefix, postKeyPrefix, delimitedValuePathWithWow);
                }
            }
        }

        /// <summary>
        /// Builds a new entry rather than editing the policy's object, so the configured KeyPath
        /// stays as it was for later entries and events. Example: KeyPath Foo\Bar becomes
        /// \Wow6432Node joined with Foo\Bar, while ValueName, Delimiter and AppendDelimiterAtEnd
        /// are copied as they are.
        /// </summary>
        private static RegistryMergeValuePath CloneDelimiterSeparatedValueToMergeWithWowPrefix(RegistryMergeValuePath delimiterSeparatedValueToMerge)
        {
            return new RegistryMergeValuePath
                       {
                           KeyPath = PathUtils.FullPath(@"\Wow6432Node", delimiterSeparatedValueToMerge.KeyPath),
                           ValueName = delimiterSeparatedValueToMerge.ValueName,
                           Delimiter = delimiterSeparatedValueToMerge.Delimiter,
                           AppendDelimiterAtEnd = delimiterSeparatedValueToMerge.AppendDelimiterAtEnd,
                       };
        }

        /// <summary>
        /// The value type is read from the pre prefix.
        /// </summary>
        private static void DeltaDelimiterSeperatedValue(string preKeyPrefix, string postKeyPrefix,
                                                         RegistryMergeValuePath delimiterSeparatedValueToMerge)
        {
            var valueType = SafeGetValueType(preKeyPrefix, delimiterSeparatedValueToMerge.KeyPath, delimiterSeparatedValueToMerge.ValueName);
            T.Self.DeltaDelimiterSeperatedValue(delimiterSeparatedValueToMerge.KeyPath, delimiterSeparatedValueToMerge.ValueName,
                preKeyPrefix, postKeyPrefix, delimiterSeparatedValueToMerge.Delimiter, valueType);
        }

        /// <summary>
        /// A null list skips the pass. Each entry is handled once under its KeyPath and, for a
        /// software section, once more under \Wow6432Node.
        /// </summary>
        private static void DeltaMultiStringValuesAccordingToPolicy(string preKeyPrefix, string postKeyPrefix, RegistryHive policySection)
        {
            var multiStringValueToMergeSection = policySection.MultiStringValuesToMerge;
            if (multiStringValueToMergeSection == null)
            {
                return;
            }
            foreach (var multiStringValuePath in multiStringValueToMergeSection)
            {
                T.Self.DeltaMultiString(preKeyPrefix, postKeyPrefix, multiStringValuePath.KeyPath,
                    multiStringValuePath.ValueName);

                if (policySection.IsSoftwareHive)
                {
                    var keyPath = PathUtils.FullPath(@"\Wow6432Node", multiStringValuePath.KeyPath);
                    T.Self.DeltaMultiString(preKeyPrefix, postKeyPrefix, keyPath, multiStringValuePath.ValueName);
                }
            }
        }

        /// <summary>
        /// Never throws. Any failure from GetValueType, including NoValueException when the value
        /// is absent, is logged as a warning with its message, and the type falls back to
        /// REG_EXPAND_SZ.
        /// </summary>
        private static Win32Defs.RegValueType SafeGetValueType(string keyPrefix, string keyPath, string valueName)
        {
            try
            {
                return GetValueType(keyPrefix, keyPath, valueName);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to GetValueType for {0}\\{1} Value {2} Exception: {3}",
                    keyPrefix, keyPath, valueName, ex.Message);
            }
            return Win32Defs.RegValueType.REG_EXPAND_SZ;
        }

        /// <summary>
        /// Joins the prefix and key path, opens that key under HKEY_LOCAL_MACHINE, and returns the
        /// stored type converted through int to RegValueType. A key that cannot be opened returns
        /// REG_EXPAND_SZ without logging. An opened key lacking the value throws NoValueException.
        /// The using block disposes an opened key on every exit.
        /// </summary>
        private static Win32Defs.RegValueType GetValueType(string keyPrefix, string keyPath, string valueName)
        {
            var fullPath = PathUtils.FullPath(keyPrefix, keyPath);
            using (var tempNativeKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, fullPath, Win32Defs.RegSAM.AllAccess))
            {
                if (tempNativeKey == null)
                {
                    return Win32Defs.RegValueType.REG_EXPAND_SZ;
                }

                var nativeRegistryValue = tempNativeKey.GetValue(valueName);

                if (nativeRegistryValue == null)
                {
                    throw new NoValueException(string.Format("value {0} doesn't exist", valueName));
                }
                
                return (Win32Defs.RegValueType)(int)nativeRegistryValue.type;
            }
        }

        /// <summary>
        /// Only the end of the path is matched, ignoring case. Example: a path ending in
        /// \Config\SOFTWARE gives Software, one ending in \SYSTEM gives System, and one ending in
        /// \SAM gives Unknown.
        /// </summary>
        private static HiveType GetHiveType(string path)
        {
            if (path.EndsWith(@"\system", StringComparison.OrdinalIgnoreCase))
            {
                return HiveType.System;
            }
            if (path.EndsWith(@"\software", StringComparison.OrdinalIgnoreCase))
            {
                return HiveType.Software;
            }
            return HiveType.Unknown;
        }

        /// <summary>
        /// Reads BiRules through the container's Policy on every call and returns its SystemHive or
        /// SoftwareHive section; any other hive type returns null.
        /// </summary>
        private static RegistryHive GetRegistryHive(HiveType hiveType)
        {
            BiRules bi = T.Self.GetContainer().Policy.BiRules;
            switch (hiveType)
            {
                case HiveType.System:
                    return bi.SystemHive;
                case HiveType.Software:
                    return bi.SoftwareHive;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Signals that a key exists but lacks the requested value. GetValueType throws it, and
    /// SafeGetValueType catches it along with any other exception.
    /// </summary>
    public class NoValueException : Exception
    {
        public NoValueException(string message)
            : base(message)
        {
        }
    }
}
