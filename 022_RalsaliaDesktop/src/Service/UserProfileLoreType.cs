using System.ServiceProcess;
using System.ServiceModel;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Tracing;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WindowsEvents;
using EventLogger = Ralsalia.Desktop.Common.WindowsEvents.EventLogger;
using Ralsalia.Desktop.Common.Crypto;
using SpecialPath = Ralsalia.Common.AlloyedRegistryUtils.SpecialPath;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.UploadEngine;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Selects whether profile enumeration includes user classification.
    /// </summary>
    public enum UserProfileLoreType
    {
        Full,
        NoUserClassification
    }
}
