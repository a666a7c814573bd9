namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The kind of the installed license; the dashboard marks an evaluation license.
    /// </summary>
    public enum LicenseType
    {
        Evaluation
    }
}
