/*
 * Holds suite bits under the Windows VER_SUITE_ names, each a single bit. A combined suite mask
 * can therefore be tested member by member with HasFlag or a bitwise AND.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    
    [Flags]
    public enum OsSuite
    {
        VER_SUITE_SMALLBUSINESS = 0x00000001,
        VER_SUITE_ENTERPRISE = 0x00000002,
        VER_SUITE_BACKOFFICE = 0x00000004,
        VER_SUITE_TERMINAL = 0x00000010,
        VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020,
        VER_SUITE_EMBEDDEDNT = 0x00000040,
        VER_SUITE_DATACENTER = 0x00000080,
        /// <summary>
        /// SINGLEUSERTS (0x100) is declared after PERSONAL (0x200); order is harmless because every
        /// value is explicit.
        /// </summary>
        VER_SUITE_PERSONAL = 0x00000200,
        VER_SUITE_SINGLEUSERTS = 0x00000100,
        VER_SUITE_BLADE = 0x00000400,
        VER_SUITE_STORAGE_SERVER = 0x00002000,
        VER_SUITE_COMPUTE_SERVER = 0x00004000,
        VER_SUITE_WH_SERVER = 0x00008000
    }
}
