using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The native ASSEMBLY_INFO of IAssemblyCache.QueryAssemblyInfo (fusion.h); field order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ASSEMBLY_INFO
    {
        public uint cbAssemblyInfo;
        public uint dwAssemblyFlags;
        public ulong uliAssemblySizeInKB;
        public IntPtr pszCurrentAssemblyPathBuf;
        public uint cchBuf;
    }
}
