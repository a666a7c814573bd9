/*
 * Keeps a two-way mapping between values of T and display strings, with the text side keyed in
 * lower case so lookups by text ignore case. Add fills both dictionaries together, and skips empty
 * text and any value or text already present, so the two maps stay one-to-one. CodeValue holds a
 * selection limited to values already added, and DisplayStringValue reads its text back.
 * ReportTypeStringEnum maps each ReportType in its constructor and throws when the number of
 * mapped values differs from the number of enum values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    [Serializable]
    public class DisplayEnum<T> : IDisplayEnum<T>
    {
        /// <summary>
        /// Keeps each display string exactly as passed to Add, with its original casing.
        /// </summary>
        protected readonly Dictionary<T, String> valueToStringDictionary = new Dictionary<T, String>();
        /// <summary>
        /// Reverse map keyed by the lower-invariant text; Add writes both maps or neither, so the
        /// two always hold the same number of entries.
        /// </summary>
        protected readonly Dictionary<String, T> stringToValueDictionary = new Dictionary<String, T>();
        /// <summary>
        /// Starts as default(T) and changes only through CodeValue, so it is either that default or
        /// a value that was added.
        /// </summary>
        private T selectedValue;

        public IList<T> Values
        {
            get
            {
                // Builds a fresh copy on each call, so a caller can change the list without
                // touching the map.
                return new List<T>(valueToStringDictionary.Keys);
            }
        }

        public T CodeValue
        {
            get
            {
                return selectedValue;
            }
            set
            {
                // A value that was never added is ignored silently, and the previous selection
                // stays.
                if (valueToStringDictionary.ContainsKey(value))
                {
                    selectedValue = value;
                }
            }
        }

        public string DisplayStringValue
        {
            get
            {
                String result;

                // A selection with no mapping leaves result null and returns null, unlike
                // ToString(T), which returns an empty string.
                valueToStringDictionary.TryGetValue(selectedValue, out result);

                return result;
            }
        }

        public T FromString(String input)
        {
            // Both the stored keys and the input are lowered, so after Add(x, "Server Storage"),
            // FromString("SERVER storage") returns x; unmatched text throws ApplicationException
            // naming the input.
            if (!stringToValueDictionary.ContainsKey(input.ToLowerInvariant()))
            {
                throw new ApplicationException(string.Format("there's no matching code in dictionary for passed value '{0}'", input));
            }

            return stringToValueDictionary[input.ToLowerInvariant()];
        }

        public IList<T> Matches(String input)
        {
            IList<T> result = new List<T>();

            // Substring test on lowered text, so an empty input matches every key, since every
            // string contains the empty string.
            foreach (var key in stringToValueDictionary.Keys)
            {
                if (key.ToLowerInvariant().Contains(input.ToLowerInvariant()))
                {
                    result.Add(stringToValueDictionary[key]);
                }
            }

            return result;
        }

        public virtual String ToString(T input)
        {
            String result;

            valueToStringDictionary.TryGetValue(input, out result);

            // An unmapped value yields an empty string rather than null.
            return result ?? "";
        }

        public void Add(T key, String value)
        {
            // Null or empty text is dropped without error, so that value stays unmapped and is not
            // counted in Values.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // The first mapping wins: a repeated value, or text equal to existing text apart from
            // case, is skipped instead of making Dictionary.Add throw.
            if (valueToStringDictionary.ContainsKey(key) || stringToValueDictionary.ContainsKey(value.ToLowerInvariant()))
            {
                return;
            }

            valueToStringDictionary.Add(key, value);
            stringToValueDictionary.Add(value.ToLowerInvariant(), key);
        }
    }

    public class ReportTypeStringEnum : DisplayEnum<ReportType>
    {
        public ReportTypeStringEnum()
        {
            this.Add(ReportType.StorageReport, ManagementStrings.ServerStorage());
            this.Add(ReportType.BIUpdateDryRunModuleLevel, ManagementStrings.LayerDry_Run_Modules());
            this.Add(ReportType.BIUpdateDryRunProgramLevel, ManagementStrings.LayerDry_Run_Programs());
            this.Add(ReportType.DeviceHardwareReport, ManagementStrings.DeviceHardwareReport());
            this.Add(ReportType.CvdIntegrityReport, ManagementStrings.CvdIntegrityReport());
            this.Add(ReportType.SystemTemplateReport, ManagementStrings.SystemTemplateReport());
            this.Add(ReportType.LayerIntegrityReport, ManagementStrings.LayerIntegrityReport());
            this.Add(ReportType.CEProgressReport, ManagementStrings.CEProgressReport());
            this.Add(ReportType.OSMigrationProgressReport, ManagementStrings.OSMigrationProgressReport());
            this.Add(ReportType.DataProtectionReport, ManagementStrings.DataProtectionReport());
            this.Add(ReportType.PurgeReportsTask, ManagementStrings.PurgeReportsTask());

            // Also fires when a localized string is empty or matches another apart from case,
            // because Add skipped it; two equal resource strings leave Values.Count one short, and
            // the constructor throws.
            if (Enum.GetValues(typeof(ReportType)).Length != this.Values.Count)
            {
                throw new ArgumentException("One of ReportType enum name was not assigned");
            }
        }
    }
}
