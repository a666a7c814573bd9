/*
 * Declares a single parameterless Mold method for driver library manifests, returning nothing.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IDriverLibraryManifestMolder
    {
        void Mold();
    }
}
