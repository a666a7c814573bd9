namespace Ralsalia.Server.Common.Management.Server.Server.License
{
    /// <summary>
    /// The reading side of the license store.
    /// </summary>
    public interface IReadOnlyLicenseStore
    {
    }
}
