using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Tee
{
    /// <summary>
    /// The state of one VSS writer after a snapshot, as the native snapshot call returns it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WRITER_STATUS
    {
    }
}
