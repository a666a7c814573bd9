/*
 * Single bool test that reports whether a ManifestNode is irrelevant.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IVolumeSievePredicate
    {
        bool IsIrrelevant(ManifestNode node);
    }
}
