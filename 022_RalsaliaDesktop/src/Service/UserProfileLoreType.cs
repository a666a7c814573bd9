/*
 * Two modes numbered 0 and 1; Full is 0, so it is what an unassigned field of this type holds.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public enum UserProfileLoreType
    {
        Full,
        NoUserClassification
    }
}
