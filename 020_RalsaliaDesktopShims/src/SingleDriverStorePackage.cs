namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// One driver package of the driverstore.xml instructions.
    /// </summary>
    public class SingleDriverStorePackage
    {
        public string InfPath { get; set; }
        public bool IsInbox { get; set; }
    }
}
