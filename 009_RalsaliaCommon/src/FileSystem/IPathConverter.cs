/*
 * Declares two-way path translation, with a Decode overload relative to a base path.
 */
namespace Ralsalia.Common.FileSystem
{
    public interface IPathConverter
    {
        string Encode(string path);
        string Decode(string path);
        string Decode(string pathBase, string decodeTarget);
    }
}
