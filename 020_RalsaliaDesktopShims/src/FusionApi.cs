/*
 * Wraps three fusion.dll entry points behind IFusionApi: enumerating the global assembly cache,
 * listing an assembly's install references, and opening the assembly cache. With PreserveSig set
 * to false, a failing HRESULT from a native call is raised as a .NET exception instead of being
 * returned. Each wrapper therefore just passes null or zero for the unused and reserved arguments
 * and returns the interface it receives.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims {
    public class FusionApi : IFusionApi {
        private class FusionDll {
            [DllImport("fusion.dll", CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
            public static extern void CreateAssemblyEnum(out IAssemblyEnum ppEnum, IntPtr pUnkReserved, IAssemblyName pName, ASM_CACHE_FLAGS dwFlags, IntPtr pvReserved);

            [DllImport("fusion.dll", CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
            public static extern void CreateInstallReferenceEnum(out IInstallReferenceEnum ppRefEnum, IAssemblyName pName, uint dwFlags, IntPtr pvReserved);

            [DllImport("fusion.dll", CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
            public static extern void CreateAssemblyCache(out IAssemblyCache ppAsmCache, uint dwReserved);
        }

        public static readonly Guid FusionRefcountMsiGuid = new Guid("{25df0fc1-7f97-4070-add7-4b13bbfd7cb8}");

        public IAssemblyEnum CreateAssemblyEnum(ASM_CACHE_FLAGS cacheFlags) {
            IAssemblyEnum result;
            // A null name means no name filter, so every assembly matching the cache flags is
            // enumerated; the reserved pointers are passed as IntPtr.Zero.
            IAssemblyName noNameFilter = null;
            IntPtr unusedParam = IntPtr.Zero;
            FusionDll.CreateAssemblyEnum(out result, unusedParam, noNameFilter, cacheFlags, unusedParam);
            return result;
        }

        public IInstallReferenceEnum CreateInstallReferenceEnum(IAssemblyName assemblyName) {
            IInstallReferenceEnum result;
            IntPtr unusedParam = IntPtr.Zero;
            // Zero is passed for the flags, so the enumeration is not narrowed further.
            FusionDll.CreateInstallReferenceEnum(out result, assemblyName, 0, unusedParam);
            return result;
        }

        public IAssemblyCache CreateAssemblyCache() {
            IAssemblyCache result;
            FusionDll.CreateAssemblyCache(out result, 0);
            return result;
        }
    }
}
