namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The result of a branch cache calculation for one file.
    /// </summary>
    public enum DesktopBranchCacheState
    {
    }
}
