using System;
using System.Collections.Generic;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims.Tests
{
    /// <summary>
    /// A registry key that holds values, the names of its subkeys and the subkeys opened from it; what the shims under test never ask of a key throws.
    /// </summary>
    internal class ValueKey : INativeKey
    {
        public readonly Dictionary<string, NativeRegistryValue> Values = new Dictionary<string, NativeRegistryValue>(StringComparer.OrdinalIgnoreCase);
        public string[] SubKeys = new string[0];
        public readonly Dictionary<string, ValueKey> Children = new Dictionary<string, ValueKey>(StringComparer.OrdinalIgnoreCase);

        public ValueKey(params NativeRegistryValue[] values)
        {
            foreach (var value in values)
            {
                SetValue(value);
            }
        }

        public NativeRegistryValue GetValue(string valueName) { NativeRegistryValue value; return Values.TryGetValue(valueName, out value) ? value : null; }
        public void SetValue(NativeRegistryValue value) { Values[value.name] = value; }
        public void DeleteValue(string valueName) { Values.Remove(valueName); }
        public string SafeObjectName() { return "ValueKey"; }
        public void Dispose() { }

        public bool IsSymbolicLink() { throw new NotImplementedException(); }
        public NativeRegistryValue GetValue(int i) { throw new NotImplementedException(); }
        public string GetSubKeyName(int i) { throw new NotImplementedException(); }
        public string[] GetSubKeyNames() { return SubKeys; }
        public string[] GetValueNames() { throw new NotImplementedException(); }
        public INativeKey CreateSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }
        public INativeKey CreateSubKey(string subKeyName, string className, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }
        public INativeKey CreateRegistryLink(string subKeyName) { throw new NotImplementedException(); }
        public INativeKey CreateVolatileRegistryLinkWithTarget(string subKeyName, string targetPath) { throw new NotImplementedException(); }
        public INativeKey OpenSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess) { ValueKey child; return Children.TryGetValue(subKeyName, out child) ? child : null; }
        public void DeleteSubKey(string subKeyName) { throw new NotImplementedException(); }
        public void GentlyDeleteSubKey(string subKeyName) { throw new NotImplementedException(); }
        public void SaveToFile(string path) { throw new NotImplementedException(); }
        public void RestoreFromFile(string filePath) { throw new NotImplementedException(); }
        public int NumSubKeys { get { throw new NotImplementedException(); } }
        public int NumValues { get { throw new NotImplementedException(); } }
        public string ClassString { get { throw new NotImplementedException(); } }
        public byte[] GetSecurityBuffer() { throw new NotImplementedException(); }
        public void SetSecurityBuffer(byte[] securityBuffer) { throw new NotImplementedException(); }
        public void CopySecurity(INativeKey source) { throw new NotImplementedException(); }
        public IntPtr UnsafeHandle { get { throw new NotImplementedException(); } }
    }
}
