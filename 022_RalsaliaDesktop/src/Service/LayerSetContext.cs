using System.Linq;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Identifies which layer set a registry-merge callback is working on.
    /// </summary>
    public enum LayerSetContext
    {
        // Represents the layer set from which we are merging (no any-layered manifests) - the purpose is to validate a
        // potential value against the last values stored for commit purposes; This context should be treated as 'read-only'
        OldLayers,

        // Represents the layer set to which we are merging (no any-layered manifests) - the purpose is to validate a potential
        // value against the new values we are about to introduce; This context should be treated as 'read-only'
        NewLayers,

        // Represents the changeset that will later on represent the 'OldLayers' the next time this commit will be invoked (for
        // a non-fresh install).
        ChangesetLayers
    }
}
