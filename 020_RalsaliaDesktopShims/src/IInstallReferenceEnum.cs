using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The install reference enumerator COM interface of fusion.dll (fusion.h); no member of it
    /// is called.
    /// </summary>
    [ComImport, Guid("56b1a988-7c0c-4aa2-8639-c3eb5a90226f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInstallReferenceEnum
    {
    }
}
