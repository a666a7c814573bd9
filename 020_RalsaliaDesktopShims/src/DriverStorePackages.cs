namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The driverstore.xml instructions that OfflineDriverDrafter writes and the driver store
    /// utility reads.
    /// </summary>
    public class DriverStorePackages
    {
        public string OfflineImageAreaVolumePath { get; set; }
        public bool IsFutureSystem64 { get; set; }
        public string DriverStoreDllPath { get; set; }
        public SingleDriverStorePackage[] InstallPackages { get; set; }
        public SingleDriverStorePackage[] UninstallPackages { get; set; }
        public SingleDriverStorePackage[] PublishPackages { get; set; }
        public SingleDriverStorePackage[] UnpublishPackages { get; set; }
    }
}
