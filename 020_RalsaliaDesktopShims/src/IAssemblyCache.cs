using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The assembly cache COM interface of fusion.dll and sxs.dll (fusion.h), in vtable order; a failing HRESULT throws.
    /// </summary>
    [ComImport, Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyCache
    {
        void UninstallAssembly(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName,
                              FUSION_INSTALL_REFERENCE pRefData, out uint pulDisposition);

        void QueryAssemblyInfo(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName,
                              ref ASSEMBLY_INFO pAsmInfo);

        void CreateAssemblyCacheItem(uint dwFlags, IntPtr pvReserved, out IntPtr ppAsmItem,
                                    [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName);

        void CreateAssemblyScavenger(out IntPtr ppAsmScavenger);

        void InstallAssembly(uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszManifestFilePath,
                            FUSION_INSTALL_REFERENCE pRefData);
    }
}
