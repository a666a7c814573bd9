/*
 * Enables privileges on the current process token and then sets process-wide COM security.
 * AdjustShutdownPrivileges enables the shutdown privilege alone. AdjustGodPrivileges enables
 * backup, restore, shutdown, security, take-ownership and manage-volume, and adds symbolic-link
 * creation and driver loading when the OS major version is above 5. Go runs one sequence: open the
 * token, fill newState, adjust, initialise COM security. It closes the token in a finally block.
 * Because the token handle and privilege structure are fields shared by these steps, each instance
 * is used once.
 */
using System;

using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class Privileges
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Privileges));

        private IntPtr tokenHandle;
        /// <summary>
        /// A single TOKEN_PRIVILEGES whose named entries BuildTokenPrivilege fills; PrivilegeCount
        /// says how many of them AdjustPrivilege applies.
        /// </summary>
        private Win32Defs.TOKEN_PRIVILEGES newState;
        private readonly bool onlyShutdownPrivilege;

        public IWin32PrivilegeWrapper privilegeWrapper = T.Self.GetWin32PrivilegeWrapper();

        private Privileges(bool onlyShutdownPrivilege)
        {
            this.onlyShutdownPrivilege = onlyShutdownPrivilege;
        }

        public static void AdjustGodPrivileges()
        {
            new Privileges(false).Go();
        }

        public static void AdjustShutdownPrivileges()
        {
            new Privileges(true).Go();
        }

        private void Go()
        {
            try
            {
                OpenProcessToken();
                BuildTokenPrivilege();
                AdjustPrivilege();
                CoInitializeSecurity();
            }
            finally
            {
                CloseToken();
            }
        }

        private void CoInitializeSecurity()
        {
            // All pointer arguments are null, so no security descriptor, authentication list or
            // extra information is passed. The -1 lets COM choose the authentication services, and
            // calls use packet privacy with identify-level impersonation.
            var pSecDesc = IntPtr.Zero;
            var pAuthList = IntPtr.Zero;
            var pAuthInfo = IntPtr.Zero;
            var pArgs = IntPtr.Zero;

            //initialize security to enable logoff/shutdown on other sessions
            privilegeWrapper.CoInitializeSecurity(
                pSecDesc,
                -1,
                pAuthList,
                pAuthInfo,
                Win32Defs.RpcAuthnLevel.PktPrivacy,
                Win32Defs.RpcImpLevel.Identify,
                pArgs,
                Win32Defs.EoAuthnCap.None,
                pAuthInfo);
        }

        private void OpenProcessToken()
        {
            privilegeWrapper.OpenProcessToken(privilegeWrapper.GetCurrentProcess(),
                                              Win32Defs.TOKEN_ADJUST_PRIVILEGES | Win32Defs.TOKEN_QUERY,
                                              out tokenHandle);
        }

        private void BuildTokenPrivilege()
        {
            if(onlyShutdownPrivilege)
            {
                // Only the shutdown entry is filled, so the count is 1.
                newState.PrivilegeCount = 1;
                newState.ShutdownPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.ShutdownPrivilege.Luid = LookupLuid(Win32Defs.SE_SHUTDOWN_NAME);
            }
            else
            {
                var osIsDowngraded = IsXp();
                // Six entries are filled on every OS and two more when the version is above 5, so
                // the count is 6 for major version 5 and 8 for major version 6; the count has to
                // match the filled entries.
                newState.PrivilegeCount = (uint)(osIsDowngraded ? 6 : 8);
                newState.BackupPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.BackupPrivilege.Luid = LookupLuid(Win32Defs.SE_BACKUP_NAME);
                newState.RestorePrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.RestorePrivilege.Luid = LookupLuid(Win32Defs.SE_RESTORE_NAME);
                newState.ShutdownPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.ShutdownPrivilege.Luid = LookupLuid(Win32Defs.SE_SHUTDOWN_NAME);
                newState.SecurityPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.SecurityPrivilege.Luid = LookupLuid(Win32Defs.SE_SECURITY_NAME);
                newState.TakeOwnershipPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.TakeOwnershipPrivilege.Luid = LookupLuid(Win32Defs.SE_TAKE_OWNERSHIP_NAME);
                newState.ManageVolumePrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                newState.ManageVolumePrivilege.Luid = LookupLuid(Win32Defs.SE_MANAGE_VOLUME_NAME);

                if(!osIsDowngraded)  //Not XP
                {
                        newState.CreateSymbolsLinkPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                        newState.CreateSymbolsLinkPrivilege.Luid = LookupLuid("SeCreateSymbolicLinkPrivilege");
                        newState.LoadDriverPrivilege.Attributes = Win32Defs.SE_PRIVILEGE_ENABLED;
                        newState.LoadDriverPrivilege.Luid = LookupLuid(Win32Defs.SE_LOAD_DRIVER_NAME);
                }
            }
        }

        private bool IsXp()
        {
            // On XP:
            // * ntdll.dll's major version 5
            var rtlGetVersion = T.Self.GetOsVersion();
            // Any major version up to 5 counts as XP, so version 6 returns false.
            return rtlGetVersion.Version.Major <= 5;
        }

        private Win32Defs.LUID LookupLuid(string name)
        {
            Win32Defs.LUID luid;
            // A null system name looks the privilege up on the local system.
            privilegeWrapper.LookupPrivilegeValue(null, name, out luid);
            return luid;
        }

        private void AdjustPrivilege()
        {
            var previousState = IntPtr.Zero;
            var returnLength = IntPtr.Zero;

            // Passing false keeps other privileges as they are; a zero buffer length with null
            // pointers means the previous state is not returned.
            privilegeWrapper.AdjustTokenPrivileges(tokenHandle,
                                                   false,
                                                   ref newState,
                                                   0,
                                                   previousState,
                                                   returnLength);
        }

        private void CloseToken()
        {
            // Runs from the finally block even when opening failed, in which case tokenHandle is
            // still zero.
            privilegeWrapper.CloseHandle(tokenHandle);
        }
    }
}
