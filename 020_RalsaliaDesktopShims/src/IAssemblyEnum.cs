using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The assembly enumerator COM interface of fusion.dll (fusion.h).
    /// </summary>
    [ComImport, Guid("21b8916c-f28e-11d2-a473-00c04f8ef448"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyEnum
    {
        /// <summary>
        /// Returns 0 while assemblies remain.
        /// </summary>
        [PreserveSig]
        int GetNextAssembly(IntPtr pvReserved, out IAssemblyName ppName, uint dwFlags);
    }
}
