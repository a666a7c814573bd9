using System;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Shims;
using Xunit;

namespace Ralsalia.Desktop.Shims.Tests
{
    /// <summary>
    /// The BCD fix after a move to another disk: partition-device elements that name the old
    /// disk signature and partition offset are rewritten to the new ones.
    /// </summary>
    public class BcdElementTests
    {
        [Fact]
        public void AnElementNamingTheOldDiskIsPointedAtTheNewOne()
        {
            var key = new ElementKey(Element(0x11111111, 0x100000));

            BcdElement.Patch(key, 0x11111111, 0x100000, 0x22222222, 0x200000);

            Assert.Equal(Element(0x22222222, 0x200000), key.Element.data);
        }

        [Fact]
        public void AnElementOfAnotherPartitionIsLeftAsItIs()
        {
            var key = new ElementKey(Element(0x11111111, 0x300000));

            BcdElement.Patch(key, 0x11111111, 0x100000, 0x22222222, 0x200000);

            Assert.Equal(Element(0x11111111, 0x300000), key.Element.data);
        }

        /// <summary>
        /// A partition device element: the 8-byte partition offset, then the disk signature 24
        /// bytes further on.
        /// </summary>
        private static byte[] Element(uint signature, ulong offset)
        {
            var bytes = new byte[40];
            BitConverter.GetBytes(offset).CopyTo(bytes, 8);
            BitConverter.GetBytes(signature).CopyTo(bytes, 32);
            return bytes;
        }

        /// <summary>
        /// A registry key holding only the "Element" value.
        /// </summary>
        private class ElementKey : INativeKey
        {
            public NativeRegistryValue Element;

            public ElementKey(byte[] data)
            {
                Element = NativeRegistryValue.FromBinary("Element", data);
            }

            public NativeRegistryValue GetValue(string valueName) { return valueName == "Element" ? Element : null; }
            public void SetValue(NativeRegistryValue value) { Element = value; }
            public string SafeObjectName() { return "Element"; }
            public void Dispose() { }

            public void DeleteValue(string valueName) { throw new NotImplementedException(); }
            public bool IsSymbolicLink() { throw new NotImplementedException(); }
            public NativeRegistryValue GetValue(int i) { throw new NotImplementedException(); }
            public string GetSubKeyName(int i) { throw new NotImplementedException(); }
            public string[] GetSubKeyNames() { throw new NotImplementedException(); }
            public string[] GetValueNames() { throw new NotImplementedException(); }
            public INativeKey CreateSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }
            public INativeKey CreateSubKey(string subKeyName, string className, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }
            public INativeKey CreateRegistryLink(string subKeyName) { throw new NotImplementedException(); }
            public INativeKey CreateVolatileRegistryLinkWithTarget(string subKeyName, string targetPath) { throw new NotImplementedException(); }
            public INativeKey OpenSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess) { throw new NotImplementedException(); }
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
}
