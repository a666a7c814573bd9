/*
 * Stores a registry value as a list of items separated by delimiters, so the merge, delta and
 * superimpose logic in RegistryValueMerger can work on that value. GetValues splits the stored
 * string into items and WriteValues joins them back into one string of the configured registry
 * type. The static helpers each build a throwaway instance and run one base-class operation. The
 * delimiter array must hold at least one entry, because joining always uses the first one.
 */
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class DelimiterSeperatedValueMerger : RegistryValueMerger
    {
        private readonly string[] delimiters;
        private readonly bool appendDelimiterAtEnd;
        private readonly Win32Defs.RegValueType valueType;

        /// <summary>
        /// Goes through the four-argument constructor, so the written value never gets a trailing
        /// delimiter.
        /// </summary>
        public static void Delta(
            string keyToMergeSuffix,
            string valueNameToMerge,
            string preKeyPrefix,
            string postKeyPrefix,
            string[] delimiters,
            Win32Defs.RegValueType valueType)
        {
            new DelimiterSeperatedValueMerger(
                keyToMergeSuffix,
                valueNameToMerge,
                delimiters,
                valueType)
                .Delta(preKeyPrefix, postKeyPrefix);
        }
        
        /// <summary>
        /// The caller passes oldBiKeyPrefix seventh, but the instance Merge takes it second, so the
        /// argument order differs between the two methods.
        /// </summary>
        public static void Merge(
            string keyToMergeSuffix, 
            string valueNameToMerge,
            string originalKeyPrefix,
            string newBiKeyPrefix,
            string changesetKeyPrefix,
            string mergedKeyPrefix,
			string oldBiKeyPrefix,
            string[] delimiters,
            bool appendDelimiterAtEnd,
            Win32Defs.RegValueType valueType)
        {
            new DelimiterSeperatedValueMerger(
                keyToMergeSuffix,
                valueNameToMerge,
                delimiters,
                appendDelimiterAtEnd,
                valueType)
                .Merge(originalKeyPrefix, oldBiKeyPrefix, newBiKeyPrefix, changesetKeyPrefix, mergedKeyPrefix);
        }
        
        /// <summary>
        /// Also leaves appendDelimiterAtEnd false; the merged key is both read as the current list
        /// and written back.
        /// </summary>
        public static void Superimpose(
            string keyToMergeSuffix,
            string valueNameToMerge,
            string mergedKeyPrefix,
            string newImageKeyPrefix,
            string[] delimiters,
            Win32Defs.RegValueType valueType)
        {
            new DelimiterSeperatedValueMerger(
                keyToMergeSuffix,
                valueNameToMerge,
                delimiters,
                valueType)
                .Superimpose(mergedKeyPrefix, newImageKeyPrefix);
        }

        public DelimiterSeperatedValueMerger(string keyToMergeSuffix, string valueNameToMerge, string[] delimiters, Win32Defs.RegValueType valueType)
            : this(keyToMergeSuffix, valueNameToMerge, delimiters, false, valueType)
        {
        }

        public DelimiterSeperatedValueMerger(string keyToMergeSuffix, string valueNameToMerge, string[] delimiters, bool appendDelimiterAtEnd, Win32Defs.RegValueType valueType)
            :base (keyToMergeSuffix, valueNameToMerge)
        {
            this.delimiters = delimiters;
            this.appendDelimiterAtEnd = appendDelimiterAtEnd;
            this.valueType = valueType;
        }

        /// <summary>
        /// A missing value, or one that AsString turns into null, yields an empty array, so the
        /// base class treats it like a value with no items.
        /// </summary>
        public override string[] GetValues(INativeKey key, string valueName)
        {
            string valueString = NativeRegistryValue.AsString(key.GetValue(valueName));
            if (valueString == null)
            {
                return new string[0];
            }
            return SplitValue(valueString);
        }

        public override void WriteValues(INativeKey key, string valueName, string[] values)
        {
            string value = JoinValue(values);
            key.SetValue(NativeRegistryValue.FromString(valueName, value, (uint) valueType));
        }

        /// <summary>
        /// With delimiters {";"} and items ["a","b"], the result is "a;b" or, when
        /// appendDelimiterAtEnd is set, "a;b;".
        /// </summary>
        private string JoinValue(string[] pathList)
        {
            if (appendDelimiterAtEnd)
            {
                return SimpleJoin(pathList) + delimiters[0];
            }

            return SimpleJoin(pathList);
        }

        /// <summary>
        /// Only delimiters[0] is used for joining, even when several delimiters are accepted on
        /// reading.
        /// </summary>
        private string SimpleJoin(string[] pathList)
        {
            return string.Join(delimiters[0], pathList);
        }

        /// <summary>
        /// Any of the delimiters splits the string and empty pieces are dropped, so "a;;b;" reads
        /// as ["a","b"] and a trailing delimiter written by JoinValue does not add an empty item.
        /// </summary>
        private string[] SplitValue(string valueString)
        {
            return valueString.Split(delimiters, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
