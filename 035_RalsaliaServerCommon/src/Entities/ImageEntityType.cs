namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// Storage for image entity types in database.
    /// </summary>
    public enum ImageEntityType
    {
        /// <summary>
        /// Factory settings for policy.
        /// </summary>
        FactoryPolicy = 0,

        /// <summary>
        /// Minimal set of objects required for system operation.
        /// </summary>
        MinimalSet,

        /// <summary>
        /// Default desktop installer.
        /// </summary>
        DesktopInstaller,

        /// <summary>
        /// Common files list.
        /// </summary>
        CommonFilesList,

    }
}
