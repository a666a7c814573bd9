/*
 * Request kinds numbered from 1, so default(StreamRequestType), which is 0, matches neither named
 * member.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public enum StreamRequestType
    {
        DownloadRequest = 1,
        RenameRequest = 2,
    }
}
