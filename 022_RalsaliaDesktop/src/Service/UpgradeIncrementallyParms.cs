namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The inputs of an incremental upgrade (IFileUpdater.UpgradeIncrementally).
    /// </summary>
    public class UpgradeIncrementallyParms
    {
    }
}
