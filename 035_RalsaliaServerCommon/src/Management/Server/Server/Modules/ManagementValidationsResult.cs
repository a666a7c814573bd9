namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The outcome of one of the management validations' checks.
    /// </summary>
    public class ManagementValidationsResult
    {
    }
}
