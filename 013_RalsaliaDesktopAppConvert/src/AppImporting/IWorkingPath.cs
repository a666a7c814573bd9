namespace Ralsalia.Management.AppImporting.Common
{
    /// <summary>
    /// Where the importing tool mounted the app stack disk: its mount folder, the svroot folder name
    /// on it, a temporary folder, and an id unique to this disk.
    /// </summary>
    public interface IWorkingPath
    {
        string VirtualDiskMountPath { get; }
        string Svroot { get; }
        string TempDir { get; }
        string PvdId { get; }
    }
}
