/*
 * Callback given the path of a file whose construction has completed.
 */
namespace Ralsalia.Common.Dedup
{
    public delegate void FileConstructionCompleted(string path);
}
