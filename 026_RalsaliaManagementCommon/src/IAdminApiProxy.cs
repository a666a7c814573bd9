namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The admin API as a client holds it through a WCF proxy (AdminApiProxy).
    /// </summary>
    public interface IAdminApiProxy : IAdminApi
    {
    }
}
