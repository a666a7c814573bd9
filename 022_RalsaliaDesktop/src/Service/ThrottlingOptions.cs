/*
 * Two-way switch whose first member, Throttle, is 0 and therefore the value an unassigned field of
 * this type holds.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    public enum ThrottlingOptions
    {
        Throttle,
        DontThrottle
    }
}
