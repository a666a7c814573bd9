using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Tracing;
using Ralsalia.Common.UploadEngine;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WindowsEvents;
using EventLogger = Ralsalia.Desktop.Common.WindowsEvents.EventLogger;
using Ralsalia.Desktop.Common.Crypto;
using SpecialPath = Ralsalia.Common.AlloyedRegistryUtils.SpecialPath;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Filters out manifest nodes judged irrelevant for a volume.
    /// </summary>
    public interface IVolumeSievePredicate
    {
        bool IsIrrelevant(ManifestNode node);
    }
}
