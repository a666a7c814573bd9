/*
 * Turns registry policy rules for one hive into lookup tables. It answers whether a layer's key or
 * value should be left out, kept from overriding, enforced, or kept from deletion without a base.
 * HiveRules picks the policy section from the hive name and the rules type. The constructor stores
 * it and fills the delete, no-override and enforce containers; AddAppWithoutBaseRulesToSieve fills
 * the without-base containers separately. Three container classes share key normalization: exact
 * keys become lowercase strings in hash sets, regex keys anchored compiled patterns, with an
 * optional wow6432node\ prefix for software-hive rules.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    #region HIVE SIEVE

    public class HiveSieve : IHiveSieve
    {
        /// <summary>
        /// May be null when no policy section applies; then every container stays empty, every
        /// Should method returns false and ValuesToEnforce yields nothing.
        /// </summary>
        private RegistryHive rules;
        /// <summary>
        /// Each rule kind has its own container. Key rules use the key container. Value rules whose
        /// names are matched as patterns use the value-regex container. Enforced values use the
        /// container that keeps plain value names so they can be listed back.
        /// </summary>
        private readonly HiveSieveRegistryKeyRegexContainer regexDeleteRules = new HiveSieveRegistryKeyRegexContainer();
        private readonly HiveSieveRegistryKeyRegexValueRegexContainer regexDeleteValueRules = new HiveSieveRegistryKeyRegexValueRegexContainer();
        private readonly HiveSieveRegistryKeyRegexContainer regexNoOverrideRules = new HiveSieveRegistryKeyRegexContainer();
        private readonly HiveSieveRegistryKeyRegexValueRegexContainer regexNoOverrideValueRules = new HiveSieveRegistryKeyRegexValueRegexContainer();
        private readonly HiveSieveRegistryKeyRegexContainer regexEnforceKeys = new HiveSieveRegistryKeyRegexContainer();
        private readonly HiveSieveRegistryKeyRegexValueContainer regexEnforceValues = new HiveSieveRegistryKeyRegexValueContainer();
        /// <summary>
        /// These two containers stay empty until AddAppWithoutBaseRulesToSieve is called; the
        /// constructor does not fill them.
        /// </summary>
        private readonly HiveSieveRegistryKeyRegexContainer regexDoNotDeleteWithoutBaseKeys = new HiveSieveRegistryKeyRegexContainer();

        private readonly HiveSieveRegistryKeyRegexValueRegexContainer regexDoNotDeleteWithoutBaseValues =
            new HiveSieveRegistryKeyRegexValueRegexContainer();

        /// <summary>
        /// Rules are resolved and compiled once here; afterwards the sieve only reads its
        /// containers, apart from AddAppWithoutBaseRulesToSieve.
        /// </summary>
        public HiveSieve(string logicalPath, HiveSieveRulesType rulesType)
        {
            rules = T.Self.HiveRules(logicalPath, rulesType);
            CreateRegexRules();
        }

        /// <summary>
        /// When either side is null, the other argument itself is returned, not a copy. Otherwise
        /// each of the eight rule arrays is concatenated left before right into a new hive.
        /// IsSoftwareHive is not carried over; HiveRules sets it on the software result afterwards.
        /// </summary>
        public static RegistryHive CombineRegistryPolicy(RegistryHive left, RegistryHive right)
        {
            if (left == null)
            {
                return right;
            }

            if (right == null)
            {
                return left;
            }

            return new RegistryHive
                {
                    KeyToDelete = CombineArrays(left.KeyToDelete, right.KeyToDelete),
                    KeyNotToOverride = CombineArrays(left.KeyNotToOverride, right.KeyNotToOverride),
                    KeyToEnforce = CombineArrays(left.KeyToEnforce, right.KeyToEnforce),
                    KeyNotToDeleteWithoutBase = CombineArrays(left.KeyNotToDeleteWithoutBase,
                                                              right.KeyNotToDeleteWithoutBase),
                    ValuesNotToOverride = CombineArrays(left.ValuesNotToOverride, right.ValuesNotToOverride),
                    ValuesToEnforce = CombineArrays(left.ValuesToEnforce, right.ValuesToEnforce),
                    ValuesToDelete = CombineArrays(left.ValuesToDelete, right.ValuesToDelete),
                    ValuesNotToDeleteWithoutBase = CombineArrays(left.ValuesNotToDeleteWithoutBase,
                                                                 right.ValuesNotToDeleteWithoutBase)
                };
        }

        /// <summary>
        /// Null on one side returns the other array instance unchanged. Both null returns null.
        /// </summary>
        private static TT[] CombineArrays<TT>(TT[] left, TT[] right)
        {
            if (left == null)
            {
                return right;
            }

            if (right == null)
            {
                return left;
            }

            // With left of length 2 and right of length 3, the result has length 5, with right's
            // items at indexes 2 to 4. Duplicates are kept.
            TT[] result = new TT[left.Length + right.Length];
            for (int i = 0; i < left.Length; i++)
            {
                result[i] = left[i];
            }

            for (int i = 0; i < right.Length; i++)
            {
                result[i + left.Length] = right[i];
            }

            return result;
        }

        /// <summary>
        /// A base image uses the base-image rules alone; anything else merges them with the layer
        /// rules.
        /// </summary>
        public static HiveSieveRulesType GetHiveSieveRulesType(bool isBaseImage)
        {
            return isBaseImage ? HiveSieveRulesType.BiApply : HiveSieveRulesType.LayerApply;
        }

        /// <summary>
        /// The selector takes the four sections in a fixed order: base image, layer, layer capture
        /// and cocato capture. BiApply and LayerCapture return one section unchanged, while
        /// LayerApply and CocatoCapture merge two. Any rules type not listed yields null.
        /// </summary>
        private static Func<RegistryHive, RegistryHive, RegistryHive, RegistryHive, RegistryHive>
            GetRulesSectionSelectorFunction(HiveSieveRulesType rulesType)
        {
            switch (rulesType)
            {
                case HiveSieveRulesType.BiApply:
                    return (biHiveRules, layerHiveRules, captureLayerHiveRules, cocatoCaptureHiveRules) => biHiveRules;

                case HiveSieveRulesType.LayerApply:
                    return
                        (biHiveRules, layerHiveRules, captureLayerHiveRules, cocatoCaptureHiveRules) =>
                        T.Self.CombineRegistryPolicy(biHiveRules, layerHiveRules);

                case HiveSieveRulesType.LayerCapture:
                    return
                        (biHiveRules, layerHiveRules, captureLayerHiveRules, cocatoCaptureHiveRules) =>
                        captureLayerHiveRules;

                case HiveSieveRulesType.CocatoCapture:
                    return
                        (biHiveRules, layerHiveRules, captureLayerHiveRules, cocatoCaptureHiveRules) =>
                        T.Self.CombineRegistryPolicy(captureLayerHiveRules, cocatoCaptureHiveRules);
            }

            return null;
        }

        /// <summary>
        /// The hive name comes from PathUtils.FileName on the path and is lowercased, so "SOFTWARE"
        /// and "Software" both select the software sections. Any name other than software, system
        /// or default returns null, leaving the sieve empty.
        /// </summary>
        public static RegistryHive HiveRules(string logicalPath, HiveSieveRulesType rulesType)
        {
            DesktopPolicy policy = T.Self.GetContainer().Policy;
            string hiveName = HiveName(logicalPath);
            BiRules biRules = policy.BiRules;

            var rulesSectionSelector = GetRulesSectionSelectorFunction(rulesType);

            switch (hiveName)
            {
                case "software":
                    // The four arguments must stay in the selector's parameter order, or the wrong
                    // section would be chosen for a rules type.
                    RegistryHive softwareHive = rulesSectionSelector(
                        biRules.SoftwareHive,
                        biRules.LayerSoftwareHive,
                        biRules.LayerCaptureSoftwareHive,
                        biRules.CocatoCaptureSoftwareHive);

                    // This flag turns on the wow6432node prefix handling for rules in this hive.
                    // A null selected section is returned as null, and when the selector returned an
                    // input hive unchanged, the flag is set on that policy object too.
                    if (softwareHive != null)
                    {
                        softwareHive.IsSoftwareHive = true;
                    }

                    return softwareHive;

                case "system":
                    return rulesSectionSelector(
                        biRules.SystemHive,
                        biRules.LayerSystemHive,
                        biRules.LayerCaptureSystemHive,
                        biRules.CocatoCaptureSystemHive);

                case "default":
                    return rulesSectionSelector(
                        biRules.DefaultHive,
                        biRules.LayerDefaultHive,
                        biRules.LayerCaptureDefaultHive,
                        biRules.CocatoCaptureDefaultHive);
            }

            return null;
        }

        /// <summary>
        /// Adds each key path as an exact string or a regex according to its IsRegex flag. The
        /// wow6432node prefix variant is added only for software-hive rules that do not opt out
        /// through NoAutoSysWowPrefix.
        /// </summary>
        private void AddExactRegexRules
            (bool isSoftwareHive, IEnumerable<RegistryKeyPath> rulesToAdd, HiveSieveRegistryKeyRegexContainer target)
        {
            if (rulesToAdd == null)
            {
                return;
            }

            foreach (var columnPath in rulesToAdd)
            {
                bool autoSysWowPrefix = isSoftwareHive && !columnPath.NoAutoSysWowPrefix;

                target.AddKey(columnPath.Value, columnPath.IsRegex, autoSysWowPrefix);
            }
        }

        /// <summary>
        /// Feeds the value-regex container, where value names are matched as anchored patterns.
        /// </summary>
        private void AddKeyValueRegex
            (bool isSoftwareHive, RegistryValuePath[] rulesToAdd, HiveSieveRegistryKeyRegexValueRegexContainer target)
        {
            if (rulesToAdd == null)
            {
                return;
            }

            foreach (var valuePath in rulesToAdd)
            {
                bool autoSysWowPrefix = isSoftwareHive && !valuePath.NoAutoSysWowPrefix;

                target.AddKeyValue(valuePath.KeyPath.Value, valuePath.ValueName, valuePath.KeyPath.IsRegex,
                                   autoSysWowPrefix);
            }
        }

        /// <summary>
        /// Same loop as AddKeyValueRegex, but the target stores plain lowercase value names, which
        /// ValuesToEnforce and GetNonRegexValues can hand back.
        /// </summary>
        private void AddKeyOnlyRegex
            (bool isSoftwareHive, RegistryValuePath[] rulesToAdd, HiveSieveRegistryKeyRegexValueContainer target)
        {
            if (rulesToAdd == null)
            {
                return;
            }

            foreach (var valuePath in rulesToAdd)
            {
                bool autoSysWowPrefix = isSoftwareHive && !valuePath.NoAutoSysWowPrefix;

                target.AddKeyValue(valuePath.KeyPath.Value, valuePath.ValueName, valuePath.KeyPath.IsRegex,
                                   autoSysWowPrefix);
            }
        }

        /// <summary>
        /// The without-base rules are deliberately not added here; AddAppWithoutBaseRulesToSieve
        /// does that.
        /// </summary>
        private void CreateRegexRules()
        {
            if (rules == null)
            {
                return;
            }

            AddExactRegexRules(rules.IsSoftwareHive, rules.KeyToDelete, regexDeleteRules);
            AddKeyValueRegex(rules.IsSoftwareHive, rules.ValuesToDelete, regexDeleteValueRules);

            AddExactRegexRules(rules.IsSoftwareHive, rules.KeyNotToOverride, regexNoOverrideRules);
            AddKeyValueRegex(rules.IsSoftwareHive, rules.ValuesNotToOverride, regexNoOverrideValueRules);

            AddExactRegexRules(rules.IsSoftwareHive, rules.KeyToEnforce, regexEnforceKeys);
            AddKeyOnlyRegex(rules.IsSoftwareHive, rules.ValuesToEnforce, regexEnforceValues);
        }

        /// <summary>
        /// Each of these queries delegates to one container, which normalizes the path by stripping
        /// the front slash and lowercasing before matching.
        /// </summary>
        public bool ShouldNotBringKeyFromLayer(string keyPath)
        {
            return MatchKey(keyPath, regexDeleteRules);
        }

        public bool ShouldNotBringValueFromLayer(string keyPath, string valueName)
        {
            return MatchValue(keyPath, valueName, regexDeleteValueRules);
        }

        public bool ShouldNotOverrideKeyByLayer(string keyPath)
        {
            return MatchKey(keyPath, regexNoOverrideRules);
        }

        public bool ShouldNotOverrideValueByLayer(string keyPath, string valueName)
        {
            return MatchValue(keyPath, valueName, regexNoOverrideValueRules);
        }

        public bool ShouldEnforceKey(string keyPath)
        {
            return MatchKey(keyPath, regexEnforceKeys);
        }

        /// <summary>
        /// Collects names from the exact key entry and from every matching key pattern into one
        /// list, so a name found through both can appear twice. All names are lowercase.
        /// </summary>
        public IEnumerable<string> ValuesToEnforce(string keyPath)
        {
            return regexEnforceValues.GetValuesForKey(keyPath);
        }

        public bool ShouldNotDeleteKeyWithoutBase(string keyPath)
        {
            return MatchKey(keyPath, regexDoNotDeleteWithoutBaseKeys);
        }

        public bool ShouldNotDeleteValueWithoutBase(string keyPath, string valueName)
        {
            return MatchValue(keyPath, valueName, regexDoNotDeleteWithoutBaseValues);
        }

        /// <summary>
        /// Returns the container's own dictionary, not a copy, so a caller's changes affect later
        /// lookups.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetNonRegexValues()
        {
            return regexEnforceValues.NonRegexValues();
        }

        /// <summary>
        /// Also returns the live set, which holds prefixed variants alongside the plain lowercase
        /// keys.
        /// </summary>
        public IEnumerable<string> GetNonRegexKeys()
        {
            return regexEnforceKeys.NonRegexKeys();
        }

        /// <summary>
        /// Each call adds the rules again. Exact strings dedupe in their sets, but regex entries
        /// are appended a second time.
        /// </summary>
        public void AddAppWithoutBaseRulesToSieve()
        {
            // Like CreateRegexRules, null rules leave the containers empty.
            if (rules == null)
            {
                return;
            }

            AddExactRegexRules(rules.IsSoftwareHive, rules.KeyNotToDeleteWithoutBase, regexDoNotDeleteWithoutBaseKeys);
            AddKeyValueRegex(rules.IsSoftwareHive, rules.ValuesNotToDeleteWithoutBase,
                             regexDoNotDeleteWithoutBaseValues);

            // A key holding a protected value is protected as a key too. These entries take their
            // prefix opt-out from the RegistryKeyPath's own NoAutoSysWowPrefix, not from the value
            // path's flag.
            var keyPathsFromValueRulesList = GetKeyPathsFromValueRules(rules.ValuesNotToDeleteWithoutBase);
            AddExactRegexRules(rules.IsSoftwareHive, keyPathsFromValueRulesList, regexDoNotDeleteWithoutBaseKeys);
        }

        /// <summary>
        /// Returns an empty list for null input so AddExactRegexRules simply adds nothing.
        /// </summary>
        private IEnumerable<RegistryKeyPath> GetKeyPathsFromValueRules(IEnumerable<RegistryValuePath> registryValuePaths)
        {
            var keyPathsToRegexesFromValues = new List<RegistryKeyPath>();
            if (registryValuePaths == null)
            {
                return keyPathsToRegexesFromValues;
            }

            foreach (var valuePath in registryValuePaths)
            {
                keyPathsToRegexesFromValues.Add(valuePath.KeyPath);
            }

            return keyPathsToRegexesFromValues;
        }

        private bool MatchKey(string keyPath, HiveSieveRegistryKeyRegexContainer containerRules)
        {
            return containerRules.MatchKey(keyPath);
        }

        private bool MatchValue(string keyPath, string valueName,
                                HiveSieveRegistryKeyRegexValueRegexContainer containerRules)
        {
            return containerRules.MatchKeyValue(keyPath, valueName);
        }

        private static string HiveName(string path)
        {
            return PathUtils.FileName(path).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Shared normalization: stored keys and patterns are lowercased so they compare with lookups
    /// lowercased the same way.
    /// </summary>
    public abstract class HiveSieveRegistryContainer
    {
        /// <summary>
        /// Anchors the pattern so it must match the whole key. "Classes\\CLSID\\.*" with the prefix
        /// becomes "^(wow6432node\\)?classes\\clsid\\.*$". The whole pattern text is lowercased.
        /// </summary>
        public string CalcRegexKey(string key, bool autoSysWowPrefix)
        {
            string pref = autoSysWowPrefix ? @"^(wow6432node\\)?" : @"^";

            return pref + key.ToLowerInvariant() + @"$";
        }

        /// <summary>
        /// "Classes\Foo" with the prefix becomes "wow6432node\classes\foo"; without it,
        /// "classes\foo".
        /// </summary>
        public string CalcStringKey(string key, bool autoSysWowPrefix)
        {
            string pref = autoSysWowPrefix ? @"wow6432node\" : @"";

            return (pref + key).ToLowerInvariant();
        }

        /// <summary>
        /// Lookups go through this so their form matches the lowercase stored entries; HashSet and
        /// Dictionary string keys compare case-sensitively by default.
        /// </summary>
        protected string LowerWithoutFrontSlash(string s)
        {
            return PathUtils.RemoveFrontSlash(s).ToLowerInvariant();
        }
    }

    public class HiveSieveRegistryKeyRegexContainer : HiveSieveRegistryContainer
    {
        private readonly HashSet<string> stringsOnly = new HashSet<string>();
        private readonly List<Regex> regex = new List<Regex>();

        /// <summary>
        /// An exact key with the prefix is stored twice, plain and prefixed, so a single hash
        /// lookup covers both forms without a regex.
        /// </summary>
        public void AddKey(string key, bool isRegex, bool autoSysWowPrefix)
        {
            if (isRegex)
            {
                Regex pattern = new Regex(CalcRegexKey(key, autoSysWowPrefix),
                                          RegexOptions.Compiled | RegexOptions.CultureInvariant);
                regex.Add(pattern);

                return;
            }

            stringsOnly.Add(CalcStringKey(key, false));
            if (autoSysWowPrefix)
            {
                stringsOnly.Add(CalcStringKey(key, true));
            }
        }

        /// <summary>
        /// The hash-set lookup comes first; regexes are scanned linearly only when it misses,
        /// returning true on the first match.
        /// </summary>
        public bool MatchKey(string key)
        {
            string lowerKey = LowerWithoutFrontSlash(key);
            if (stringsOnly.Contains(lowerKey))
            {
                return true;
            }

            foreach (var r in regex)
            {
                if (r.Match(lowerKey).Success)
                {
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<string> NonRegexKeys()
        {
            return stringsOnly;
        }
    }

    public class HiveSieveRegistryKeyRegexValueContainer : HiveSieveRegistryContainer
    {
        private readonly Dictionary<string, HashSet<string>> stringsOnly = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<Regex, HashSet<string>> regex = new Dictionary<Regex, HashSet<string>>();

        /// <summary>
        /// Here isRegex affects only the key; the value name is always stored as a plain lowercase
        /// string.
        /// </summary>
        public void AddKeyValue(string key, string value, bool isRegex, bool autoSysWowPrefix)
        {
            if (isRegex)
            {
                HandleRegex(key, value.ToLowerInvariant(), autoSysWowPrefix);
                return;
            }

            HandleString(key, value.ToLowerInvariant(), autoSysWowPrefix);
        }

        /// <summary>
        /// The value is lowercased to match the lowercase names stored by AddKeyValue.
        /// </summary>
        public bool MatchKeyValue(string key, string value)
        {
            string lowerKey = LowerWithoutFrontSlash(key);
            string lowerVal = value.ToLowerInvariant();

            if (stringsOnly.ContainsKey(lowerKey) && stringsOnly[lowerKey].Contains(lowerVal))
            {
                return true;
            }

            foreach (var krgx in regex.Keys)
            {
                if (krgx.Match(lowerKey).Success)
                {
                    return regex[krgx].Contains(lowerVal);
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike a single match, this gathers names from every key pattern that matches, not just
        /// the first.
        /// </summary>
        public IEnumerable<string> GetValuesForKey(string key)
        {
            var result = new List<string>();
            string lowerKey = LowerWithoutFrontSlash(key);

            if (stringsOnly.ContainsKey(lowerKey))
            {
                result.AddRange(stringsOnly[lowerKey]);
            }

            foreach (var krgx in regex.Keys)
            {
                if (krgx.Match(lowerKey).Success)
                {
                    result.AddRange(regex[krgx]);
                }
            }

            return result;
        }

        public Dictionary<string, HashSet<string>> NonRegexValues()
        {
            return stringsOnly;
        }

        private void HandleRegex(string key, string value, bool autoSysWowPrefix)
        {
            string keyPattern = CalcRegexKey(key, autoSysWowPrefix);
            AddToRegexes(keyPattern, value);
        }

        /// <summary>
        /// As in the key container, an exact key with the prefix is stored under both its plain and
        /// its prefixed form.
        /// </summary>
        private void HandleString(string key, string value, bool autoSysWowPrefix)
        {
            AddToStringsOnly(CalcStringKey(key, false), value);
            if (autoSysWowPrefix)
            {
                AddToStringsOnly(CalcStringKey(key, true), value);
            }
        }

        /// <summary>
        /// The name set for a key is created on first use; later names for the same key join it.
        /// </summary>
        private void AddToStringsOnly(string key, string value)
        {
            if (!stringsOnly.ContainsKey(key))
            {
                stringsOnly[key] = new HashSet<string>();
            }

            stringsOnly[key].Add(value);
        }

        /// <summary>
        /// Regex does not override equality, so the dictionary compares keys by reference. A fresh
        /// Regex with the same text would become a second entry, so an existing pattern is found by
        /// its text and the value joins that entry's set.
        /// </summary>
        private void AddToRegexes(string keyPattern, string value)
        {
            foreach (var rgx in regex.Keys)
            {
                if (rgx.ToString() == keyPattern)
                {
                    regex[rgx].Add(value);
                    return;
                }
            }

            Regex rgxPattern = new Regex(keyPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            regex[rgxPattern] = new HashSet<string> {value};
        }
    }

    /// <summary>
    /// Both key and value names are matched as patterns here. Value names always become anchored
    /// lowercase regexes, even when the key is exact.
    /// </summary>
    public class HiveSieveRegistryKeyRegexValueRegexContainer : HiveSieveRegistryContainer
    {
        private readonly Dictionary<string, List<Regex>> stringsOnly = new Dictionary<string, List<Regex>>();
        private readonly Dictionary<Regex, List<Regex>> regex = new Dictionary<Regex, List<Regex>>();

        /// <summary>
        /// isRegex decides only how the key is stored; the value name is always wrapped by
        /// CalcRegexKey without the prefix.
        /// </summary>
        public void AddKeyValue(string key, string value, bool isRegex, bool autoSysWowPrefix)
        {
            if (isRegex)
            {
                HandleRegex(key, value, autoSysWowPrefix);
                return;
            }

            HandleString(key, value, autoSysWowPrefix);
        }

        /// <summary>
        /// Exact-key patterns are tried first. Then every matching key pattern's value list is
        /// tried in turn, returning true on the first value match.
        /// </summary>
        public bool MatchKeyValue(string key, string value)
        {
            string lowerKey = LowerWithoutFrontSlash(key);
            string lowerVal = value.ToLowerInvariant();

            if (stringsOnly.ContainsKey(lowerKey))
            {
                foreach (var rgx in stringsOnly[lowerKey])
                {
                    if (rgx.Match(lowerVal).Success)
                    {
                        return true;
                    }
                }
            }

            foreach (var krgx in regex.Keys)
            {
                if (!krgx.Match(lowerKey).Success)
                {
                    continue;
                }

                foreach (var vrgx in regex[krgx])
                {
                    if (vrgx.Match(lowerVal).Success)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void HandleRegex(string key, string value, bool autoSysWowPrefix)
        {
            AddToRegexes(CalcRegexKey(key, autoSysWowPrefix), CalcRegexKey(value, false));
        }

        /// <summary>
        /// For key "Run" and value "Foo" in the software hive with the prefix on, this yields
        /// entries "run" and "wow6432node\run", each holding the pattern "^foo$".
        /// </summary>
        private void HandleString(string key, string value, bool autoSysWowPrefix)
        {
            AddToStringsOnly(CalcStringKey(key, false), CalcRegexKey(value, false));
            if (autoSysWowPrefix)
            {
                AddToStringsOnly(CalcStringKey(key, true), CalcRegexKey(value, false));
            }
        }

        /// <summary>
        /// A new compiled Regex is built on every call, even when the same pattern is already in
        /// the list.
        /// </summary>
        private void AddToStringsOnly(string key, string valuePattern)
        {
            if (!stringsOnly.ContainsKey(key))
            {
                stringsOnly[key] = new List<Regex>();
            }

            Regex rgx = new Regex(valuePattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            stringsOnly[key].Add(rgx);
        }

        /// <summary>
        /// Key patterns merge by their text, as in the value container, because Regex keys compare
        /// by reference.
        /// </summary>
        private void AddToRegexes(string keyPattern, string valuePattern)
        {
            Regex rgxValue = new Regex(valuePattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);

            foreach (var rgx in regex.Keys)
            {
                if (rgx.ToString() == keyPattern)
                {
                    regex[rgx].Add(rgxValue);
                    return;
                }
            }

            Regex rgxPattern = new Regex(keyPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            regex[rgxPattern] = new List<Regex> {rgxValue};
        }
    }
    #endregion
}
