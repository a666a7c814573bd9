using System;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The USMT version stored on the server for one OS flow: its user-facing version, the version
    /// of its binaries and the OS versions it serves (semicolon separated).
    /// </summary>
    [Serializable]
    public class UsmtInfo
    {
        public string Version { get; set; }

        public string BinariesVersion { get; set; }

        public string OsVersions { get; set; }
    }
}
