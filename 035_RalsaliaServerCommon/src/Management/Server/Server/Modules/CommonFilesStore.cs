namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Environments;

    /// <summary>
    /// Keeps the common files list in the database's image store, beside the desktop installer.
    /// </summary>
    public class CommonFilesStore : DesktopInstallerStore
    {
        public CommonFilesStore(IServerCommonEnvironment environment)
            : base(environment.Storage, environment.CommonStorageOperations, ImageEntityType.CommonFilesList)
        {
        }
    }
}
