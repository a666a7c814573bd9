/*
 * Interop struct of three strings, each marshaled inline as a fixed 260-character UTF-16 buffer,
 * so one element takes 1560 bytes and the field order is fixed.
 */
using System.Xml.Schema;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Service
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]    
    public struct VSS_VOLUME
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string volumeName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string vssDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string vssSnapshotId;
    }
}
