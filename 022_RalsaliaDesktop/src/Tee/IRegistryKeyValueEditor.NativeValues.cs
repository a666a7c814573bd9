/*
 * Edits values of one key by name, while SetValue takes only a NativeRegistryValue with no
 * separate name.
 */
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Tee
{
    public interface IRegistryKeyValueEditor
    {
        NativeRegistryValue GetValue(string valueName);
        void SetValue(NativeRegistryValue value);
        void DeleteValue(string valueName);
    }
}
