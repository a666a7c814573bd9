/*
 * Declares a single method that selects a directory, given a manifest node.
 */
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public interface ISkipSuture
    {
        void SelectDirectory(Ralsalia.Common.Manifest.ManifestNode node);
    }
}
