using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Notification.Win7
{
    /// <summary>
    /// Sequential layout gives a 4-byte count followed by the pointer, aligned to its natural size;
    /// on 64-bit the pointer is 8 bytes at offset 8, so the struct is 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CALPWSTR
    {
        public uint cElems;
        public IntPtr pElems;
    }
}
