/*
 * Looks up CVD and device details on the management server through an AdminApiProxy. The
 * name-based methods first fetch the single matching CVD or pending device and throw
 * SyntaxException when the query returns anything other than exactly one result. The domain and OU
 * methods then read the CVD's container, taking the domain from its characteristics and the OU
 * from its first AD group.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools {
  public class AdminApiUtils {
    /// <summary>
    /// Key passed to ExtractCharacteristics to pick the domain value out of a container's
    /// characteristics.
    /// </summary>
    private const string DomainName = "win32_ComputerSystem.Domain";
    private readonly AdminApiProxy adminApi;

    public AdminApiUtils(AdminApiProxy adminApi) {
      this.adminApi = adminApi;
    }

    public string GetCvdDomainName(string cvdName) {
      return GetCvdDomainName(GetCvdInfo(cvdName).ContainerId);
    }

    public string GetCvdOuName(string cvdName) {
      return GetCvdOuString(GetCvdInfo(cvdName).ContainerId);
    }

    public string GetCvdDomainName(ContainerId deviceId) {
      ContainerCharacteristics characteristics = adminApi.GetContainerCharacteristics(deviceId);
      return GetDomainName(characteristics);
    }

    public string GetCvdOuString(ContainerId deviceId) {
      IList<AdGroupInfo> adGroups = adminApi.ListAdGroups(deviceId);
      // Only the first AD group is used; null comes back when the list is null or empty.
      return (adGroups != null) && (adGroups.Count > 0) ? adGroups[0].FullOU : null;
    }

    // With this function, we located all the required data we need for this cvd
    // and return to the caller.
    public ManagementCvdInfo GetCvdInfo(string cvdName) {
      PageProperties pageProperties = Utils.CreateCvdNamePageProperties(cvdName);
      QueryPage<ManagementCvdInfo> cvdPage = adminApi.NextPvds(pageProperties);
      // Zero matches and several matches both raise the same 'not found' error.
      if (cvdPage.Elements.Count != 1) {
        throw new SyntaxException(string.Format("CVD name {0} not found", cvdName));
      }

      return cvdPage.Elements[0];
    }

    //This function return the device info with a given device name
    public ContainerInfo GetDeviceInfo(string deviceName) {
      PageProperties pageProperties = Utils.CreateDeviceNamePageProperties(deviceName);
      // Only containers of type Pending are searched, so a device in any other state is reported
      // as not found.
      QueryPage<ContainerInfo> cvdPage = adminApi.NextContainers(ContainerType.Pending, pageProperties);
      if (cvdPage.Elements.Count != 1) {
        throw new SyntaxException(string.Format("Device name {0} not found in the pending devices", deviceName));
      }

      return cvdPage.Elements[0];
    }

    private string GetDomainName(ContainerCharacteristics characteristics) {
      if (characteristics != null) {
        return ContainerCharacteristics.ExtractCharacteristics(characteristics, DomainName);
      }

      return null;
    }

    public bool IsDeviceIdExist(ContainerId deviceId) {
      return (adminApi.GetContainerInfo(deviceId) != null);
    }
  }
}
