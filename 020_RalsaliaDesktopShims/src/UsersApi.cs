/*
 * Adds and deletes local user accounts through the netapi32 calls NetUserAdd and NetUserDel,
 * passing a null server pointer so both act on the local machine. Each method treats the outcome
 * that leaves the account in the wanted state as success, so deleting a missing user or creating
 * an existing one returns normally. Any other nonzero code is thrown as an Exception that carries
 * the numeric code.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims
{
    class UsersApi
    {
        /// <summary>
        /// Mirrors the native USER_INFO_1 field order for level-1 NetUserAdd. The pointer fields
        /// are IntPtr so they can be passed as null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri1_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri1_password;
            public UInt32 usri1_password_age;
            public UInt32 usri1_priv;
            public IntPtr usri1_home_dir;
            public IntPtr usri1_comment;
            public UInt32 usri1_flags;
            public IntPtr usri1_script_path;
        }


        public const int normalUserPriv = 1;

        public const int passwordNotRequiredFlag = 65569;

        public const int NERR_BASE = 2100;

        /// <summary>
        /// 2100 + 124 = 2224.
        /// </summary>
        public const int NERR_UserExists = NERR_BASE + 124;

        /// <summary>
        /// 2100 + 121 = 2221.
        /// </summary>
        public const int NERR_UserNotFound = NERR_BASE + 121;

        public const int NERR_Success = 0;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint NetUserDel( IntPtr server, string username);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint NetUserAdd(IntPtr server, uint level, ref USER_INFO_1 userInfo, IntPtr error);

        /// <summary>
        /// Deletes an existing user from the machine
        /// </summary>
        public static void DeleteLocalUser(string username)
        {
            uint rc = 0;
            IntPtr serverPrt = IntPtr.Zero;
            rc = NetUserDel(serverPrt, username);

            // only accept  NERR_Success and NERR_UserNotFound as valid results
            if (rc == NERR_Success || rc == NERR_UserNotFound)
            {
                return;
            }

            throw new Exception( String.Format("UsersApi.CreateLocalNormalUser failed to delete local user, error: {0}", rc ));
        }

        /// <summary>
        /// Creates a new normal user on the machine
        /// </summary>
        public static void CreateLocalNormalUser( string username )
        {
            USER_INFO_1 userInfo = new USER_INFO_1();

            userInfo.usri1_name = username;
            userInfo.usri1_password = null; // Don't add any api level  password
            userInfo.usri1_password_age = 30;
            userInfo.usri1_priv = normalUserPriv;
            userInfo.usri1_home_dir = IntPtr.Zero;
            userInfo.usri1_comment = IntPtr.Zero;
            userInfo.usri1_flags = passwordNotRequiredFlag; 
            userInfo.usri1_script_path = IntPtr.Zero;
   
            // Level 1 makes NetUserAdd read userInfo as USER_INFO_1, and the final IntPtr.Zero
            // asks for no parameter-error index.
            uint ret = NetUserAdd(IntPtr.Zero, 1, ref userInfo, IntPtr.Zero );

            // accept both NERR_Success  and UserExists as successful results
            if( ret == NERR_Success || ret == NERR_UserExists  )
            {
                return;
            }

            throw new Exception(String.Format("UsersApi.CreateLocalNormalUser failed to create local user, error: {0}", ret ));
        }

    }
}
