/*
 * Pair of bool tests on a ManifestNode; because they are separate members, nothing in the contract
 * forces them to return opposite answers.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface ISubsetPredicate
    {
        bool IsInManifest(ManifestNode node);
        bool IsNotInManifest(ManifestNode node);
    }
}
