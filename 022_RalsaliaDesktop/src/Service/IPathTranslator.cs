/*
 * Declares forward and reverse translation between string paths.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IPathTranslator
    {
        string TranslatePath(string path);
        string ReverseTranslatePath(string translatedPath);
    }
}
