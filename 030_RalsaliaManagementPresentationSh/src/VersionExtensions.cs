using System;

namespace Ralsalia.Management.ManagementAPI
{
    /// <summary>
    /// Version checks between the console and the management server it connects to.
    /// </summary>
    public static class VersionExtensions
    {
        /// <summary>
        /// Versions that differ only in their revision can talk to each other.
        /// </summary>
        public static bool IsAbiCompatible(this Version version, Version other)
        {
            return version.Major == other.Major && version.Minor == other.Minor && version.Build == other.Build;
        }
    }
}
