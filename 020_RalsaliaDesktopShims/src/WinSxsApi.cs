/*
 * Wraps the CreateAssemblyCache export of sxs.dll, passing 0 for the reserved argument. Because
 * PreserveSig is false, a failing HRESULT surfaces as an exception instead of a return code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Ralsalia.Desktop.Shims
{
    public class WinSxsApi
    {
        public static readonly Guid FusionRefcountUninstallGuid = new Guid("8cedc215-ac4b-488b-93c0-a50a49cb2fb8");
        
        public const string MirageWinSxsIdentifier = "MirageWinSxs";

        private class WinSxsDll
        {
            [DllImport("sxs.dll", SetLastError = false, PreserveSig = false)]
            public static extern void CreateAssemblyCache([Out] out IAssemblyCache ppAsmCache, UInt32 dwReserved);            
        }

        public static IAssemblyCache CreateAssemblyCache()
        {
            IAssemblyCache ret;
            WinSxsDll.CreateAssemblyCache(out ret, 0);
            return ret;
        }
    }
}
