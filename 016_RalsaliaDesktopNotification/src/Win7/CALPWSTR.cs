using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Notification.Win7
{
    /// <summary>
    /// Explicit offsets give a 4-byte count followed by the pointer; on 64-bit the pointer is 8
    /// bytes, so the struct is 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CALPWSTR
    {
        [FieldOffset(0)] public uint cElems;
        [FieldOffset(4)] public IntPtr pElems;
    }
}
