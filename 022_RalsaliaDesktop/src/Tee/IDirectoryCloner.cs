
/*
 * Single call that clones a directory from a source path to a dest path.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IDirectoryCloner
    {
        void CloneDir(string source, string dest);
    }    
}
