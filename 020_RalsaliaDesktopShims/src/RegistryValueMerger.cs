/*
 * Performs list-level operations on one registry value that lives at the same relative key under
 * several HKEY_LOCAL_MACHINE prefixes. Subclasses define how the value is split into a string list
 * and written back; this class opens keys, reads the lists, combines them and writes the result.
 * Delta trims a post list to the items it added over a pre list. Merge combines four source lists
 * through MergeStringList. Superimpose folds a new image's list onto the current one.
 * keyToMergeSuffix and valueNameToMerge are fixed per instance and are appended to every prefix.
 */
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    public abstract class RegistryValueMerger
    {
        private readonly static ILogger logger = LogFactory.GetLogger(typeof(RegistryValueMerger));

        private readonly string keyToMergeSuffix;
        private readonly string valueNameToMerge;

        public abstract string[] GetValues(INativeKey key, string valueName);
        public abstract void WriteValues(INativeKey key, string valueName, string[] values);

        protected RegistryValueMerger(string keyToMergeSuffix, string valueNameToMerge)
        {
            this.keyToMergeSuffix = keyToMergeSuffix;
            this.valueNameToMerge = valueNameToMerge;
        }

        /// <summary>
        /// If either the pre key or the post key is missing, nothing is written; otherwise the post
        /// key's value is replaced with only the items it has beyond the pre list, keeping post
        /// order.
        /// </summary>
        public void Delta(string preKeyPrefix, string postKeyPrefix)
        {
            string[] preValues = TryGetValues(preKeyPrefix);
            if (preValues == null)
            {
                return;
            }

            string[] postValues = TryGetValues(postKeyPrefix);
            if (postValues == null)
            {
                return;
            }

            string[] orderedPostMinusPreValues = OrderedPostValuesNotInPre(preValues, postValues);
            WriteValues(postKeyPrefix, orderedPostMinusPreValues);
        }

        public void Merge(string originalKeyPrefix, string oldBiKeyPrefix, string newBiKeyPrefix, string changesetKeyPrefix, string mergedKeyPrefix)
        {
            // A null prefix or a missing key counts as an empty list here, so Merge always writes
            // a result unless the merged key itself does not exist.
            string[] originalValues = GetValues            (originalKeyPrefix);
            string[] oldBiValues    = GetValues            (oldBiKeyPrefix);
            string[] newBiValues    = GetValues            (newBiKeyPrefix);
            string[] changesetValues= GetValues            (changesetKeyPrefix);
            string[] mergedValues   = T.Self.MergeStringList(originalValues, oldBiValues, newBiValues, changesetValues);
            LogValues(originalValues, newBiValues, changesetValues, oldBiValues, mergedValues);
            WriteValues(mergedKeyPrefix, mergedValues);
        }
        
        public void Superimpose(string currentKeyPrefix, string newImageKeyPrefix)
        {
            string[] currentValues = GetValues   (currentKeyPrefix   );
            string[] newValues     = GetValues   (newImageKeyPrefix  );
            // The current list is passed as the original, an empty list as the old base, and the
            // new image's list as both the new base and the change set; the result overwrites the
            // current key.
            string[] mergedValues  = T.Self.MergeStringList(currentValues,    new string[0], newValues, newValues);
            LogValues(currentValues, newValues, mergedValues);
            WriteValues(currentKeyPrefix, mergedValues);
        }

        /// <summary>
        /// Unlike GetValues(string), a missing key gives null rather than an empty array, which
        /// lets Delta tell an absent key apart from an empty value.
        /// </summary>
        private string[] TryGetValues(string prefix)
        {
            string path = PathUtils.FullPath(prefix, keyToMergeSuffix);
            using (INativeKey appKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read))
            {
                if (appKey == null)
                {
                    logger.TraceFormat("{0} does not exist, returning null for {1}", path, valueNameToMerge);
                    return null;
                }
                return GetValues(appKey, valueNameToMerge);
            }
        }

        private string[] GetValues(string prefix)
        {
            // A null prefix means that source is not supplied, and it contributes no items.
            if (prefix == null) return new string[0];
            string path = PathUtils.FullPath(prefix, keyToMergeSuffix);
            using (INativeKey appKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read))
            {
                if (appKey == null)
                {
                    logger.TraceFormat("{0} does not exist, returning empty result for {1}", path, valueNameToMerge);
                    return new string[0];
                }

                return GetValues(appKey, valueNameToMerge);
            }
        }

        /// <summary>
        /// The key is opened with AllAccess so that it can be written. A missing key means the
        /// write is skipped with only a trace message, and the key is never created.
        /// </summary>
        private void WriteValues(string prefix, string[] mergedValueList)
        {
            string path = PathUtils.FullPath(prefix, keyToMergeSuffix);
            using (INativeKey appKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.AllAccess))
            {
                if (appKey == null)
                {
                    logger.TraceFormat("{0} does not exist, not writing value...", path, valueNameToMerge);
                    return;
                }

                WriteValues(appKey, valueNameToMerge, mergedValueList);
            }
        }

        private void LogValues(string[] originalValues, string[] newBiValues, string[] changesetValues, string[] oldBiValues, string[] mergedValues)
        {
            // Checks the trace level first so the arrays are not joined into strings when the
            // message would be discarded.
            if (!logger.isTraceEnabled)
            {
                return;
            }

            logger.TraceFormat("Merged {0}\\{1}: original:{2}, newBI:{3}, changeset:{4}, oldBi:{5}, Merged: {6}",
                keyToMergeSuffix,
                valueNameToMerge,
                JoinStrings(originalValues),
                JoinStrings(newBiValues),
                JoinStrings(changesetValues),
                JoinStrings(oldBiValues),
                JoinStrings(mergedValues));

        }

        private void LogValues(string[] currentValues, string[] newValues, string[] mergedValues)
        {
            if (!logger.isTraceEnabled)
            {
                return;
            }

            logger.TraceFormat("Merged {0}\\{1}: current:{2}, newImage:{3}, Merged: {4}",
                keyToMergeSuffix,
                valueNameToMerge,
                JoinStrings(currentValues),
                JoinStrings(newValues),
                JoinStrings(mergedValues));
        }


        private static string JoinStrings(string[] s)
        {
            if (s == null) return "(null)";
            return string.Join(", ", s);
        }

        /// <summary>
        /// Example: pre [a,b] and post [c,a,d,c] give postPreSet {c,d}. Walking the post list then
        /// yields [c,d,c], so order and duplicates from post are kept. Comparison uses the default,
        /// case-sensitive string comparer.
        /// </summary>
        private string[] OrderedPostValuesNotInPre(string[] preValueList, string[] postValueList)
        {
            var preSet = new System.Collections.Generic.HashSet<string>(preValueList);
            var postPreSet = new System.Collections.Generic.HashSet<string>(postValueList);
            postPreSet.ExceptWith(preSet);

            var postPreList = new System.Collections.Generic.List<string>();
            foreach (var val in postValueList)
            {
                if (postPreSet.Contains(val))
                {
                    postPreList.Add(val);
                }
            }

            return postPreList.ToArray();
        }
    }
}
