using System;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// The version of the server binaries, which must equal the system version the database keeps
    /// (the "systemVersion" setting) for a server node to be compatible.
    /// </summary>
    public static class VersionUtils
    {
        static VersionUtils()
        {
            AssertVersion = true;
        }

        /// <summary>
        /// Whether a mismatch between the binaries and the system version counts; tools that must
        /// work across versions switch it off.
        /// </summary>
        public static bool AssertVersion { get; set; }

        public static Version GetServerVersion()
        {
            return typeof(VersionUtils).Assembly.GetName().Version;
        }

        /// <summary>
        /// True when the system version is the version of these binaries, written as
        /// Version.ToString gives it, or when version checks are off.
        /// </summary>
        public static bool IsCompatibleWithSystemVersion(string systemVersion)
        {
            return !AssertVersion || GetServerVersion().ToString().Equals(systemVersion);
        }
    }
}
