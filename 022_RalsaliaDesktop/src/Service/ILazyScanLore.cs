/*
 * Declares a single test of whether a manifest node should be left out of scanning.
 */
using Ralsalia.Common;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    public interface ILazyScanLore
    {
        bool ShouldNotScan(ManifestNode node);
    }
}
