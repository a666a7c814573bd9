/*
 * Paired mapping of a path into a staging area and back out again.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IStagingPathMangler
    {
        string ManglePath(string path);
        string UnmanglePath(string pathInArea);
    }
}
