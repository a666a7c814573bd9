/*
 * Declares a single parameterless Mold method for migration manifests, returning nothing.
 */
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public interface IMigrationManifestMolder
    {
        void Mold();
    }
}
