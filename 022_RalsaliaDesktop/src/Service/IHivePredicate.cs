/*
 * Declares two tests of whether a manifest node is a base image hive, one named for using a cache.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    public interface IHivePredicate
    {
        bool IsBaseImageHive(ManifestNode node);
        bool IsBaseImageHiveWithCache(ManifestNode node);
    }
}
