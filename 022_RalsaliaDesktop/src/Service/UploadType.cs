/*
 * Upload kinds numbered 0 to 2; None is 0, so it is what an unassigned field of this type holds.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public enum UploadType
    {
        None,
        Normal,
        Full
    }
}
