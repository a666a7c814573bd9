namespace Ralsalia.Common
{
    /// <summary>
    /// Available file systems
    /// </summary>
    public enum FileSystemVersion
    {
        /// <summary>
        /// Mirage 5.3 and earlier.
        /// </summary>
        Mirage53,
        /// <summary>
        /// GMV 3.0 and later.
        /// </summary>
        VastlySuperiorFormat,
    }

}
