/*
 * String-to-string lookup from a compressed GUID string to an upgrade code string; what happens on
 * unknown input is left to implementations.
 */
using System.ServiceProcess;
using System.ServiceModel;
using System.Management;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IUpgradeCodeMap
    {
        string GetUpgradeCode(string compressedGuid);
    }
}
