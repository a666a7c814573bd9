/*
 * Declares directory helpers: creating or deleting a junction point and removing a directory.
 */
namespace Ralsalia.Common.FileSystem
{
    public interface IFileSystemUtils
    {
        void CreateJunction(string junctionPoint, string targetDir, bool overwrite);
        void DeleteJunction(string junctionPoint);
        void RemoveDir(string path);
    }
}
