using System;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Configurator
{
    public partial class RegistryTree
    {
        /// <summary>
        /// Fills childStringValueNames, sorted, with the names of the values under path that are not
        /// in listOfUsedKeyAndValues. A key that cannot be read throws Win32Exception.
        /// </summary>
        private void UnsafeGetChildOtherValueNames(string path, System.Collections.Generic.List<string> listOfUsedKeyAndValues)
        {
            using (INativeKey currentKey = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.QueryValue))
            {
                for (int i = 0; i < currentKey.NumValues; i++)
                {
                    NativeRegistryValue value = currentKey.GetValue(i);
                    if (IsOtherType(value, listOfUsedKeyAndValues))
                    {
                        Array.Resize(ref childStringValueNames, childStringValueNames.Length + 1);
                        childStringValueNames[childStringValueNames.Length - 1] = value.name;
                    }
                }
            }
            Array.Sort(childStringValueNames);
        }
    }
}
