/*
 * Reads and writes registry multi-string values for the generic merger it extends. Each static
 * helper builds a one-off merger for a key suffix and value name, then passes the key prefixes to
 * the inherited Delta, Merge or Superimpose. The two overrides define how the string list is
 * fetched and stored.
 */
using System;
using Ralsalia.Desktop.Common;
using Microsoft.Win32;

namespace Ralsalia.Desktop.Shims
{
    public class MultiStringMerger : RegistryValueMerger
    {
        public MultiStringMerger(String keyToMergeSuffix, String valueNameToMerge)
            : base(keyToMergeSuffix, valueNameToMerge)
        { }

        public static void Delta(String preKeyPrefix, String postKeyPrefix, String suffix, String valueName)
        {
            new MultiStringMerger(suffix, valueName).Delta(preKeyPrefix, postKeyPrefix);
        }

        public static void Merge(String originalKeyPrefix, String patchKeyPrefix, String changesetKeyPrefix, String mergedKeyPrefix, String oldKeyPrefix, String suffix, String valueName)
        {
            // The parameter order differs from the instance call: oldKeyPrefix moves to second
            // place, so callers must follow this static signature.
            new MultiStringMerger(suffix, valueName).Merge(originalKeyPrefix, oldKeyPrefix, patchKeyPrefix, changesetKeyPrefix, mergedKeyPrefix);
        }

        public static void Superimpose(String currentKeyPrefix, String newImageKeyPrefix, String suffix, String valueName)
        {
            new MultiStringMerger(suffix, valueName).Superimpose(currentKeyPrefix, newImageKeyPrefix);
        }

        public override String[] GetValues(INativeKey key, String valueName)
        {
            var values = NativeRegistryValue.AsMultiString(key.GetValue(valueName));
            // A null conversion result becomes an empty array, so callers get zero entries rather
            // than null.
            return (values != null) ? values : new String[0];
        }

        public override void WriteValues(INativeKey key, String valueName, String[] values)
        {
            // The whole array is stored as one value named valueName.
            key.SetValue(NativeRegistryValue.FromMultiString(valueName, values));
        }
    }
}
