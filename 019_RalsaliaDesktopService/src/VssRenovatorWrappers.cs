/*
 * Makes native self-registration entry points of system DLLs callable from managed code. Each
 * import binds DllRegisterServer, or DllInstall for eventcls.dll and swprv.dll. Each public
 * Register method calls its imports and turns a nonzero result into a Win32Exception. Every method
 * thus fits the Action shape and signals failure by throwing, which is how VssRenovator judges
 * each registration. A DLL or export that cannot be found surfaces as DllNotFoundException or
 * EntryPointNotFoundException at the first call.
 */
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Service
{
    public class VssRenovatorWrappers
    {
        /// <summary>
        /// Each import returns the native result code as a uint, and zero is treated as success.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Ole32_DllRegisterServer();

        [DllImport("oleaut32.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Oleaut32_DllRegisterServer();

        [DllImport("eventcls.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Eventcls_DllRegisterServer();

        /// <summary>
        /// The install flag is marshaled as a 4-byte Win32 BOOL and the command line as a UTF-16
        /// string.
        /// </summary>
        [DllImport("eventcls.dll", EntryPoint = "DllInstall", CharSet = CharSet.Unicode)]
        private static extern uint Eventcls_DllInstall([MarshalAs(UnmanagedType.Bool)] bool shouldInstall, string cmdLine);

        [DllImport("vss_ps.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Vss_ps_DllRegisterServer();

        [DllImport("swprv.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Swprv_DllRegisterServer();

        [DllImport("swprv.dll", EntryPoint = "DllInstall", CharSet = CharSet.Unicode)]
        private static extern uint Swprv_DllInstall([MarshalAs(UnmanagedType.Bool)] bool shouldInstall, string cmdLine);

        [DllImport("es.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Es_DllRegisterServer();

        [DllImport("stdprov.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Stdprov_DllRegisterServer();

        [DllImport("msxml.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Msxml_DllRegisterServer();

        [DllImport("msxml3.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Msxml3_DllRegisterServer();

        [DllImport("msxml4.dll", EntryPoint = "DllRegisterServer")]
        private static extern uint Msxml4_DllRegisterServer();

        /// <summary>
        /// Any nonzero value throws, positive ones included. The uint is cast to int for the
        /// Win32Exception constructor, so in an unchecked context a code with the high bit set
        /// becomes a negative int.
        /// </summary>
        private static void ThrowWin32ExceptionOnFailure(uint result)
        {
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception((int)result);
            }
        }

        public static void RegisterOle32()
        {
            uint result = Ole32_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);
        }

        public static void RegisterOleaut32()
        {
            uint result = Oleaut32_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);  
        }

        /// <summary>
        /// Registration comes first. DllInstall, with an empty command line, runs only if
        /// registration returned zero, since the first failure throws.
        /// </summary>
        public static void RegisterEventcls()
        {
            uint result = Eventcls_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);
            result = Eventcls_DllInstall(true, string.Empty);
            ThrowWin32ExceptionOnFailure(result);
        }

        public static void RegisterVssPs()
        {
            uint result = Vss_ps_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);
        }

        /// <summary>
        /// Follows the same two steps as RegisterEventcls: DllInstall runs only after registration
        /// returned zero.
        /// </summary>
        public static void RegisterSwprv()
        {
            uint result = Swprv_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);
            result = Swprv_DllInstall(true, string.Empty);
            ThrowWin32ExceptionOnFailure(result);  
        }

        public static void RegisterEs()
        {
            uint result = Es_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);  
        }

        public static void RegisterStdprov()
        {
            uint result = Stdprov_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);  
        }

        public static void RegisterMsXml()
        {
            uint result = Msxml_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);  
        }

        public static void RegisterMsXml3()
        {
            uint result = Msxml3_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);
        }

        public static void RegisterMsXml4()
        {
            uint result = Msxml4_DllRegisterServer();
            ThrowWin32ExceptionOnFailure(result);
        }
    }
}
