using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Tracing;
using Ralsalia.Agent;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WindowsEvents;
using EventLogger = Ralsalia.Desktop.Common.WindowsEvents.EventLogger;
using Ralsalia.Desktop.Common.Crypto;
using SpecialPath = Ralsalia.Common.AlloyedRegistryUtils.SpecialPath;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.UploadEngine;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// None is the default value (zero) of this enum.
    /// </summary>
    public enum UploadType
    {
        None,
        Normal,
        Full
    }
}
