/*
 * Turns a short name string into an expanded path string.
 */
namespace Ralsalia.Desktop.Shims
{
    public interface IShortPathExpander
    {
        string Expand(string shortName);
    }    
}
