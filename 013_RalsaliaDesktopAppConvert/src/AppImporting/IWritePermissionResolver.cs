namespace Ralsalia.Management.AppImporting.Common
{
    /// <summary>
    /// Lets the converter write into a folder of the mounted disk, and takes that right back.
    /// </summary>
    public interface IWritePermissionResolver
    {
        void SetWritePermission(string path);
        void RevertWritePermission(string path);
    }
}
