/*
 * Wraps a tree of registry keys under HKEY_LOCAL_MACHINE: it lists child keys and values, reads
 * and writes typed values, copies and deletes keys and values, and searches a subtree for text.
 * Most registry calls are wrapped in lambdas handed to the blockingThreadOperation delegate from
 * the constructor, and results come back through captured locals or the child-name fields once
 * that delegate returns. Value names from callers may carry text after a caption delimiter, so
 * reads, writes and deletes first strip it with GetValueNameWithoutValue. A tree built for a new
 * path also creates a LoadedHive under a generated name, which UnloadHive later disposes. Searches
 * append matches to a list field that each SearchInRegistry call replaces.
 */
namespace Ralsalia.Desktop.Configurator
{
    using System.Collections.Generic;
using System.Linq;
    using System.ComponentModel;
    using System;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Configurator.Properties;
    using Ralsalia.Desktop.Service;
    using Ralsalia.Desktop.Tee;
    using Ralsalia.Common;

    /// <remarks>
    /// This class represents an external registry tree.
    ///  The root of the tree is always HKEY_LOCAL_MACHINE.
    /// </remarks>
    public partial class RegistryTree
    {
        #region Fields

        /// <summary>
        /// Path of the tree's root relative to HKEY_LOCAL_MACHINE: the caller's path for an
        /// existing tree, or the generated name passed to LoadedHive otherwise.
        /// </summary>
        private readonly string subkeyName;
        /// <summary>
        /// Set only by the loading branch of the constructor; it stays null for an existing tree,
        /// which makes UnloadHive do nothing.
        /// </summary>
        private ILoadedHive loadedRegHive;
        /// <summary>
        /// These arrays carry results out of the lambdas run by blockingThreadOperation; each
        /// getter resets its array before the call and returns it afterwards, and
        /// GetChildOtherValueNames reuses childStringValueNames for its result.
        /// </summary>
        private string[] childKeyNames;
        private string[] childStringValueNames;
        private string[] childNumberValueNames;
        /// <summary>
        /// Replaced with a new list at the start of each SearchInRegistry call and appended to by
        /// every match found during the recursive walk.
        /// </summary>
        private List<RegistrySearchResultStruct> TextFoundInSearch;
        /// <summary>
        /// The getters read their results right after this delegate returns, so they depend on it
        /// finishing the work before returning.
        /// </summary>
        private readonly BlockingThreadOperationFunc blockingThreadOperation;

        #endregion // Fields

        #region Properties

        public string SubkeyName
        {
            get { return subkeyName; }
        }

        #endregion // Properties

        #region Constructor

        /// <summary>
        /// For an existing tree the path is kept as is; otherwise a temporary name is built and a
        /// hive object is created from path through the delegate.
        /// </summary>
        public RegistryTree(string path, BlockingThreadOperationFunc blockingThreadOperationFunc, bool isExisting)
        {
            blockingThreadOperation = blockingThreadOperationFunc;

            if (isExisting)
            {
                subkeyName = path;
            }
            else
            {
                // The format prefix is joined with path and every path delimiter becomes an
                // underscore, so the whole path turns into one key name; for a path with parts A,
                // B and C the name ends in A_B_C.
                subkeyName = string.Format(Resources.REGISTRY_TREE_TEMP_KEY_FORMAT + "{0}", path);
                subkeyName = subkeyName.Replace(Resources.PATH_DELIMITER, "_");

                // loadedRegHive is assigned inside the lambda, so it is set only once the delegate
                // has run it.
                blockingThreadOperation(() =>
                    { loadedRegHive = new LoadedHive(subkeyName, path); });
            }
        }

        #endregion // Constructor

        #region External call's implementation

        /// <summary>
        /// Signature of the caller's runner; the lambdas in this class are converted to
        /// RegistryExplorer.ThreadFunc to be passed to it.
        /// </summary>
        public delegate void BlockingThreadOperationFunc(RegistryExplorer.ThreadFunc threadFunc);

        /// <remarks>
        /// Returns all the children key names.
        ///  The names returned are relative names.
        /// </remarks>
        public string[] GetChildKeyNames(string path)
        {
            // Reset first so a result left over from an earlier call is never returned.
            childKeyNames = new string[0];

            blockingThreadOperation(() =>
                {
                    try
                    {
                        // The path is relative to HKEY_LOCAL_MACHINE; any Win32Exception while
                        // opening or enumerating yields an empty array.
                        INativeKey hiveRootKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                                                               path,
                                                               Win32Defs.RegSAM.QueryValue |
                                                               Win32Defs.RegSAM.EnumerateSubKeys);

                        childKeyNames = hiveRootKey.GetSubKeyNames();
                        // Array.Sort uses the default culture-sensitive string comparison, so
                        // callers get the names in alphabetical order.
                        Array.Sort(childKeyNames);
                    }
                    catch (Win32Exception)
                    {
                        childKeyNames = new string[0];
                    }
                });

            return childKeyNames;
        }

        /// <summary>
        /// Returns the sorted names of values under path whose type is DWORD, big-endian DWORD,
        /// QWORD or binary.
        /// </summary>
        public string[] GetChildNumberValueNames(string path)
        {
            childNumberValueNames = new string[0];

            blockingThreadOperation(() =>
                {
                    try
                    {
                        INativeKey currentKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.QueryValue);

                        // Values are walked by index, each name is looked up again by name to read
                        // its type, and each match grows the array by one; for three values of
                        // types DWORD, SZ and BINARY the result holds the first and third names
                        // before sorting.
                        for (int i = 0; i < currentKey.NumValues; i++)
                        {
                            string tempNumberValueName = currentKey.GetValue(i).name;
                            
                            NativeRegistryValue value = currentKey.GetValue(tempNumberValueName);
                            if (value != null && (((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_DWORD) || 
                                                ((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_DWORD_BIG_ENDIAN) ||
                                                ((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_QWORD) ||
                                                ((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_BINARY))
                                )
                            {
                                Array.Resize(ref childNumberValueNames, childNumberValueNames.Length + 1);
                                childNumberValueNames[childNumberValueNames.Length - 1] = tempNumberValueName;
                            }
                            
                        }
                        Array.Sort(childNumberValueNames);
                    }
                    catch (Win32Exception)
                    {
                        // A failure partway through discards any names already collected and
                        // returns an empty array.
                        childNumberValueNames = new string[0];
                    }
                });

            return childNumberValueNames;
        }

        /// <summary>
        /// Same walk as GetChildNumberValueNames, but it keeps plain, multi and expandable string
        /// values.
        /// </summary>
        public string[] GetChildStringValueNames(string path)
        {
            childStringValueNames = new string[0];

            blockingThreadOperation(() =>
                {
                    try
                    {
                        INativeKey currentKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.QueryValue);

                        for (int i = 0; i < currentKey.NumValues; i++)
                        {
                            string tempStringValueName = currentKey.GetValue(i).name;

                            NativeRegistryValue value = currentKey.GetValue(tempStringValueName);
                            if (value != null &&
                                (((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_SZ) ||
                                 ((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_MULTI_SZ) ||
                                 ((Win32Defs.RegValueType) value.type == Win32Defs.RegValueType.REG_EXPAND_SZ))
                                )
                            {
                                Array.Resize(ref childStringValueNames, childStringValueNames.Length + 1);
                                childStringValueNames[childStringValueNames.Length - 1] = tempStringValueName;
                            }
                            
                        }
                        Array.Sort(childStringValueNames);
                    }
                    catch (Win32Exception)
                    {
                        childStringValueNames = new string[0];
                    }
                });

            return childStringValueNames;
        }

        /// <summary>
        /// The result is whatever childStringValueNames holds after UnsafeGetChildOtherValueNames
        /// runs, so that method has to write its output into that field; a Win32Exception escaping
        /// the delegate returns an empty array.
        /// </summary>
        public string[] GetChildOtherValueNames(string path, List<string> listOfUsedKeyAndValues)
        {
            try
            {
                childStringValueNames = new string[0];

                blockingThreadOperation(() => 
                    {UnsafeGetChildOtherValueNames(path, listOfUsedKeyAndValues);});

                return childStringValueNames;
            }
            catch (Win32Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Returns false when any name in the list equals the value's name exactly, with case
        /// counting, and true otherwise; an empty list therefore makes every value count as other.
        /// </summary>
        private bool IsOtherType(NativeRegistryValue value, IEnumerable<string> listOfAddedKeysAndValues)
        {
            foreach (string narrowDownValue in listOfAddedKeysAndValues)
            {
                if (narrowDownValue == value.name)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the key and its whole subtree, children first and then the key itself through
        /// its parent; Win32Exceptions reaching this level are swallowed, so the caller gets no
        /// signal of a failed delete.
        /// </summary>
        public void DeleteKey(string keyPath)
        {
            try
            {
                // Children go first so that the key is already emptied of subkeys when its parent
                // deletes it.
                blockingThreadOperation(() => 
                    { DeleteKeyChildren(keyPath); DeleteCurrentKey(keyPath); });
            }
            catch (Win32Exception)
            {
            }
        }

        private static void DeleteCurrentKey(string keyPath)
        {
            // Splits at the last delimiter: for a path with parts A, B and C the parent is A and B
            // and the removed name is C. With no delimiter index is -1, the parent path is empty
            // and Substring(0) removes the whole path directly under HKEY_LOCAL_MACHINE.
            int index = keyPath.LastIndexOf(Resources.PATH_DELIMITER, StringComparison.OrdinalIgnoreCase);
            string fatherPath = "";
            if (index != -1)
            {
                fatherPath = keyPath.Substring(0, index);
            }
            INativeKey fatherKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fatherPath,
                                                    Win32Defs.RegSAM.AllAccess);
            fatherKey.DeleteSubKey(keyPath.Substring(index + 1));
        }

        private void DeleteKeyChildren(string keyPath)
        {
            // The handle is disposed once both child passes finish, before DeleteCurrentKey opens
            // the parent.
            using (INativeKey keyToDelete = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, 
                                                            Win32Defs.RegSAM.AllAccess))
            {
                DeleteKeySubkeyChildren(keyPath, keyToDelete);
                DeleteKeyValueChildrenIfNeeded(keyToDelete);
            }
        }

        /// <summary>
        /// Walks value indices from last to first so that a deletion does not shift indices still
        /// to be visited; only a value with the empty name, the key's default value, is deleted
        /// here.
        /// </summary>
        private static void DeleteKeyValueChildrenIfNeeded(INativeKey keyToDelete)
        {
            if (keyToDelete.NumValues == 0)
            {
                return;
            }

            for(int valueIndex = keyToDelete.NumValues-1; valueIndex >= 0; --valueIndex ) 
            {
                string valueToDelete = keyToDelete.GetValue(valueIndex).name;

                if (valueToDelete.Equals(""))
                    keyToDelete.DeleteValue(valueToDelete);
            }
        }

        private void DeleteKeySubkeyChildren(string keyPath, INativeKey keyToDelete)
        {
            // Each subkey goes through the public DeleteKey, so the recursion is depth-first and
            // each level runs through blockingThreadOperation again; the loop variable hides the
            // subkeyName field.
            foreach (string subkeyName in keyToDelete.GetSubKeyNames())
            {
                DeleteKey(keyPath + Resources.PATH_DELIMITER + subkeyName);
            }
        }

        /// <summary>
        /// The caption is stripped first, so the display name of the default value deletes the
        /// unnamed value; Win32Exceptions are swallowed.
        /// </summary>
        public void DeleteValue(string subkeyPath, string valueName)
        {
            try
            {
                blockingThreadOperation(() =>
                    {
                        INativeKey currentKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subkeyPath,
                                                              Win32Defs.RegSAM.SetValue);

                        currentKey.DeleteValue(GetValueNameWithoutValue(valueName));
                    });
            }
            catch (Win32Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing for an existing tree, because only the loading constructor sets
        /// loadedRegHive; otherwise the hive object is disposed through the delegate.
        /// </summary>
        public void UnloadHive()
        {
            if (null == loadedRegHive)
                return;

            blockingThreadOperation(() =>
                {
                    loadedRegHive.Dispose();
                });
        }

        #region Registry editor
        /// <summary>
        /// Runs on the caller's thread, strips the caption, opens the key for reading and throws a
        /// plain Exception when the named value is absent.
        /// </summary>
        private static NativeRegistryValue GetNativeRegistryValue(string subkeyPath, string valueName)
        {
            string noValueName = GetValueNameWithoutValue(valueName);
            INativeKey key = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subkeyPath, Win32Defs.RegSAM.QueryValue);
            NativeRegistryValue value = key.GetValue(noValueName);

            if (value == null)
            {
                throw new Exception(string.Format("GetNativeRegistryValue failed to get value from path {0} and name {1}", subkeyPath, noValueName));
            }

            return value;
        }

        public Win32Defs.RegValueType GetValueType(string subkeyPath, string valueName)
        {
            uint valueType = 0;
            // valueType starts at zero and is overwritten by the lambda; the raw uint is then cast
            // to the enum.
            blockingThreadOperation(() => { valueType = GetNativeRegistryValue(subkeyPath, GetValueNameWithoutValue(valueName)).type; });

            return (Win32Defs.RegValueType)((int)valueType);
        }

        /// <summary>
        /// Accepts any of the three string types and decodes the raw bytes as UTF-16, so for a
        /// multi-string value the separators and any stored null characters stay in the returned
        /// string.
        /// </summary>
        public string GetStringValue(string subkeyPath, string valueName)
        {
            return System.Text.Encoding.Unicode.GetString(GetRegistryValue(subkeyPath, valueName, new List<Win32Defs.RegValueType>()
                                                                                                        { Win32Defs.RegValueType.REG_SZ, 
                                                                                                          Win32Defs.RegValueType.REG_EXPAND_SZ, 
                                                                                                          Win32Defs.RegValueType.REG_MULTI_SZ }));
        }

        public void SetStringValue(string subkeyPath, string valueName, string value, Win32Defs.RegValueType type)
        {
            // Encoding.Unicode.GetBytes adds no terminating null, so only the string's own
            // characters are written; type has to match the type of any existing value of that
            // name.
            SetRegistryValue(subkeyPath, valueName, type, System.Text.Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Unlike the other readers this runs directly on the caller's thread; a type other than
        /// multi-string throws a plain Exception.
        /// </summary>
        public string[] GetMultiStringValue(string subkeyPath, string valueName)
        {
            string noValueName = GetValueNameWithoutValue(valueName);
            NativeRegistryValue value = GetNativeRegistryValue(subkeyPath, noValueName);
            if (((uint)Win32Defs.RegValueType.REG_MULTI_SZ) != value.type)
            {
                throw new Exception(string.Format("GetMultiStringValue failed to get value from path {0} and name {1}", subkeyPath, noValueName));
            }

            return NativeRegistryValue.AsMultiString(value);
        }

        /// <summary>
        /// A null array writes nothing. An existing value of another type throws a plain Exception,
        /// which the Win32Exception handler does not catch; otherwise the fetched value serves only
        /// that check and is replaced by one built from noValueName and values.
        /// </summary>
        public void SetMultiStringValue(string subkeyPath, string valueName, string[] values)
        {
            if (values == null)
            {
                return;
            }

            blockingThreadOperation(() =>
                {
                    try
                    {
                        string noValueName = GetValueNameWithoutValue(valueName);
                        INativeKey key = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subkeyPath, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.SetValue);
                        NativeRegistryValue value = key.GetValue(noValueName) ??
                                                    new NativeRegistryValue {type = ((uint) Win32Defs.RegValueType.REG_MULTI_SZ)};
                        if (((uint)Win32Defs.RegValueType.REG_MULTI_SZ) != value.type)
                        {
                            throw new Exception(string.Format("SetMultiStringValue Invalid value type {0} with path {1} and name {2}", value.type, subkeyPath, noValueName));
                        }

                        value = NativeRegistryValue.FromMultiString(noValueName, values);
                        key.SetValue(value);
                    }
                    catch (Win32Exception)
                    {
                    }
                });
        }

        /// <summary>
        /// BitConverter reads the first four data bytes in machine byte order; on a little-endian
        /// machine the bytes 01 00 00 00 give 1.
        /// </summary>
        public uint GetDwordValue(string subkeyPath, string valueName)
        {
            return BitConverter.ToUInt32(GetRegistryValue(subkeyPath, valueName, new List<Win32Defs.RegValueType>()
                                                            { Win32Defs.RegValueType.REG_DWORD }), 0);
        }

        public void SetDwordValue(string subkeyPath, string valueName, uint value)
        {
            // BitConverter yields four bytes, so 5 is stored as 05 00 00 00 on a little-endian
            // machine, with dataSize 4.
            SetRegistryValue(subkeyPath, valueName, Win32Defs.RegValueType.REG_DWORD, BitConverter.GetBytes(value));
        }

        public ulong GetQwordValue(string subkeyPath, string valueName)
        {
            // Reads the first eight data bytes of a QWORD value as an unsigned 64-bit integer.
            return BitConverter.ToUInt64(GetRegistryValue(subkeyPath, valueName, new List<Win32Defs.RegValueType>()
                                                            { Win32Defs.RegValueType.REG_QWORD}), 0);
        }

        public void SetQwordValue(string subkeyPath, string valueName, ulong value)
        {
            SetRegistryValue(subkeyPath, valueName, Win32Defs.RegValueType.REG_QWORD, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Returns the raw bytes of a binary value, or null when GetRegistryValue swallowed a
        /// Win32Exception.
        /// </summary>
        public byte[] GetBinaryValue(string subkeyPath, string valueName)
        {
            return GetRegistryValue(subkeyPath, valueName, new List<Win32Defs.RegValueType>()
                                                            { Win32Defs.RegValueType.REG_BINARY});
        }

        public void SetBinaryValue(string subkeyPath, string valueName, byte[] value)
        {
            SetRegistryValue(subkeyPath, valueName, Win32Defs.RegValueType.REG_BINARY, value);
        }

        public void CopyValue(string srckeyPath, string dstkeyPath, string valueName)
        {
            blockingThreadOperation(() =>
                {
                    // Only the caption is stripped from the value name; both key paths go to
                    // ValueCloner as given.
                    ValueCloner.CloneValue(srckeyPath, dstkeyPath, GetValueNameWithoutValue(valueName));
                });
        }

        public void CopySubtree(string srckeyPath, string dstkeyPath)
        {
            blockingThreadOperation(() =>
                {
                    // Source and destination paths are passed to ValueCloner unchanged.
                    ValueCloner.CloneSubtree(srckeyPath, dstkeyPath);
                });
        }

        /// <summary>
        /// Shared reader for the typed getters: it reads the value and checks its type against the
        /// allowed list. A Win32Exception leaves the result null, while a missing value or a type
        /// outside the list throws a plain Exception that this method does not catch.
        /// </summary>
        private byte[] GetRegistryValue(string subkeyPath, string valueName, IEnumerable<Win32Defs.RegValueType> types)
        {
            byte[] value = null;

            blockingThreadOperation(() =>
                {
                    try
                    {
                        string noValueName = GetValueNameWithoutValue(valueName);
                        NativeRegistryValue regValue = GetNativeRegistryValue(subkeyPath, noValueName);
                        // For GetDwordValue the list holds only REG_DWORD, so a QWORD value of the
                        // same name fails this check instead of being converted.
                        bool validType = types.Any(type => ((uint)type) == regValue.type);
                        if (!validType)
                        {
                            throw new Exception(string.Format("GetRegistryValue Invalid value type {0} with path {1} and name {2}", regValue.type, subkeyPath, noValueName));
                        }
                        value = regValue.data;
                    }
                    catch (Win32Exception)
                    {
                    }
                });

            return value;
        }

        /// <summary>
        /// Shared writer for the typed setters: a null array writes nothing, an existing value is
        /// reused and a missing one is created with the requested type, and a type mismatch throws
        /// instead of converting.
        /// </summary>
        private void SetRegistryValue(string subkeyPath, string valueName, Win32Defs.RegValueType type, byte[] value)
        {
            if (value == null)
            {
                return;
            }

            blockingThreadOperation(() =>
                {
                    string noValueName = GetValueNameWithoutValue(valueName);
                    INativeKey key = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subkeyPath,Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.SetValue);
                    NativeRegistryValue regValue = key.GetValue(noValueName) ??
                                                   new NativeRegistryValue
                                                   {
                                                       type = ((uint) type), name = valueName
                                                   };
                    if (((uint)type) != regValue.type)
                    {
                        throw new Exception(string.Format("SetRegistryValue Invalid value type {0} with path {1} and name {2}", regValue.type, subkeyPath, noValueName));
                    }

                    // data and dataSize are both set so the written size follows the new array,
                    // for example 8 bytes for a QWORD.
                    regValue.data = value;
                    regValue.dataSize = value.Length;
                    key.SetValue(regValue);
                });
        }
        #endregion // Registry editor

        #endregion // External call's implementation

        #region Internal methods

        /// <summary>
        /// Keeps the text before the first caption delimiter, or the whole string when there is
        /// none, and maps the default value's display name to the empty name the registry uses for
        /// it; a null argument throws.
        /// </summary>
        public static string GetValueNameWithoutValue(string valueNameWithValue)
        {
            string noValueName = valueNameWithValue.Split(new[] { Resources.VALUE_CAPTION_DELIMITER }, StringSplitOptions.None)[0];
            if (noValueName.Equals(Resources.DEFAULT_REGISTRY_VALUE_NAME))
            {
                noValueName = "";
            }
            return noValueName;
        }

        /// <summary>
        /// Walks the subtree under root on the caller's thread, collecting keys whose names match
        /// and values whose names or string data match, ignoring case. Returns the matches, or null
        /// when there are none; an exception while opening root reaches the caller.
        /// </summary>
        public List<RegistrySearchResultStruct> SearchInRegistry(string root, string textToFind)
        {
            using (INativeKey startQueryFromKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, root, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.EnumerateSubKeys))
            {
                TextFoundInSearch = new List<RegistrySearchResultStruct>();
               
                SearchInRegistryKey(startQueryFromKey, root, textToFind);
                
                if (TextFoundInSearch.Count != 0)
                {
                    return TextFoundInSearch;
                }
                
            } 
            return null;
        }

        public void SearchInRegistryKey(INativeKey key, string fullPath, string textToFind)
        {
            // Values come before subkeys, so results list a key's own values ahead of anything
            // deeper.
            SearchInValues(key, fullPath, textToFind);
            SearchInRegistrySubKeys(key, fullPath, textToFind);
        }

        private void SearchInRegistrySubKeys(INativeKey key, string fullPath, string textToFind)
        {
            foreach (string subkeyName in key.GetSubKeyNames())
            {
                // A matching subkey is recorded as a key result, and its contents are still
                // searched.
                if (subkeyName.IndexOf(textToFind, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    AddNewResultToList(Ralsalia.Common.PathUtils.FullPath(fullPath, subkeyName), RegistryType.Key);
                }

                // A subkey whose search raises a Win32Exception is skipped along with its subtree,
                // so one unreadable branch does not end the whole search.
                try
                {
                    SearchInSpecificSubKey(key, subkeyName, fullPath, textToFind);
                }
                catch (Win32Exception)
                {
                }
            }
        }

        private void SearchInSpecificSubKey(INativeKey key, string subkeyName, string fullPath, string textToFind)
        {
            // Opened with full access; if that open raises a Win32Exception, the caller skips this
            // branch.
            using (INativeKey currentKey = key.OpenSubKey(subkeyName, Win32Defs.RegSAM.AllAccess))
            {
                string currentFullPath = Ralsalia.Common.PathUtils.FullPath(fullPath, subkeyName);
                SearchInRegistryKey(currentKey, currentFullPath, textToFind);
            }
        }

        /// <summary>
        /// Key results carry only a path, while the overload below also records the value name for
        /// value results.
        /// </summary>
        private void AddNewResultToList(string path, RegistryType resultType)
        {
            RegistrySearchResultStruct newResult = new RegistrySearchResultStruct(path, resultType);
            TextFoundInSearch.Add(newResult);
        }

        private void AddNewResultToList(string path, RegistryType resultType, string value)
        {
            RegistrySearchResultStruct newResult = new RegistrySearchResultStruct(path, resultType, value);
            TextFoundInSearch.Add(newResult);
        }

        private void SearchInValues(INativeKey key, string fullPath, string textToFind)
        {
            for (int i = 0; i < key.NumValues; i++)
            {
                NativeRegistryValue tempValue = key.GetValue(i);

                // A value whose name matches is recorded once and its data is not checked, so it
                // never shows up twice.
                if (tempValue.name.IndexOf(textToFind, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    AddNewResultToList(fullPath, RegistryType.Value, tempValue.name);
                }
                else
                {
                    SearchInDataOfValue(fullPath, textToFind, tempValue);
                }
            }
        }

        private void SearchInDataOfValue(string fullPath, string textToFind, NativeRegistryValue value)
        {
            // Only string, expandable string and multi-string data are searched; numeric and
            // binary data are ignored.
            switch (value.type)
            {
                case (uint)Win32Defs.RegValueType.REG_SZ:
                case (uint)Win32Defs.RegValueType.REG_EXPAND_SZ:
                    if (NativeRegistryValue.AsString(value).IndexOf(textToFind, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        AddNewResultToList(fullPath, RegistryType.Value, value.name);
                    }
                    break;

                case (uint)Win32Defs.RegValueType.REG_MULTI_SZ:
                    string[] multiString = NativeRegistryValue.AsMultiString(value);
                    MultiStringData(fullPath, textToFind, multiString, value);
                    break;
            }
        }

        /// <summary>
        /// Stops at the first matching element, so a multi-string value gives at most one result;
        /// three elements that all contain the text still add a single entry.
        /// </summary>
        private void MultiStringData(string fullPath, string textToFind, IEnumerable<string> multiString, NativeRegistryValue value)
        {
            foreach (string data in multiString)
            {
                if (data.IndexOf(textToFind, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    AddNewResultToList(fullPath, RegistryType.Value, value.name);
                    break;
                }
            }
        }
        #endregion
    }
}
