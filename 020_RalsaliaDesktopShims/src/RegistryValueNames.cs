namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Names of registry values the shims read.
    /// </summary>
    public static class RegistryValueNames
    {
        /// <summary>
        /// The INF name a driver package had before the driver store renamed it (oemN.inf for
        /// third-party packages).
        /// </summary>
        public const string OriginalName = "OriginalName";
    }
}
