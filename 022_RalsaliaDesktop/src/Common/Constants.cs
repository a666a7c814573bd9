using System;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Registry value type codes that NativeRegistryValue stores in its type field (winnt.h values).
    /// </summary>
    public class Constants
    {
        public const uint REG_SZ = 1;
        public const uint REG_EXPAND_SZ = 2;
        public const uint REG_BINARY = 3;
        public const uint REG_DWORD = 4;
        public const uint REG_MULTI_SZ = 7;
        /// <summary>
        /// The WMI repository repair that WMIFixer runs on Windows 7 and later (program, arguments),
        /// and how long it, or the XP repair, may run.
        /// </summary>
        public static readonly KeyValuePair<string, string> WMIFixCommandWin7 =
            new KeyValuePair<string, string>("winmgmt.exe", "/salvagerepository");
        public static readonly TimeSpan WMIFixTimeout = TimeSpan.FromMinutes(5);
    }
}
