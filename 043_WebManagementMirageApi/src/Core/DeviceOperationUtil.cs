/*
 * Static helpers for device batch operations against IAdminApi: building per-device result maps,
 * resolving a policy, fetching registered and pending devices, and checking that a volume exists.
 * Failed API calls are logged only when a logger is passed. After that, the policy and volume
 * checks turn both a failed call and a missing item into an ArgumentException for the named
 * parameter. GetDevices returns null in that case, and GetPendingDevices rethrows.
 */
using Web.Management.MirageApi.Types;
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.Linq;

namespace Web.Management.MirageApi.Core
{
    public class DeviceOperationUtil
    {
        /// <summary>
        /// Caps how many ids go into one IN filter and sets the page size requested for that query.
        /// </summary>
        private const int QueryPageSize = 500;

        public static Dictionary<long, OperationResult> InitOperationResults(ICollection<Id> deviceIds, string parameterName = "devices")
        {
            // Uses the shared batch initializer with device-specific messages for null, duplicate
            // and unknown ids.
            return BatchOperationUtil.InitOperationResults(deviceIds, parameterName, Strings.PendingDeviceIdCannotNull, Strings.DupPendingDeviceId, Strings.PendingDeviceNotExist);
        }

        /// <summary>
        /// Get device's policy identifier.
        /// <exception cref="System.ArgumentException">when policy identifier is not found.</exception> 
        /// </summary>
        public static PolicyIdentifier GetPolicyIdentifier(ImageId policyImageId, IAdminApi api, string parameterName = "policy", ILogger logger = null)
        {
            // The id and version are checked before any API call, so a malformed argument fails
            // without reaching the server.
            CommonUtil.ValidateImageId(policyImageId, parameterName);
            PolicyInfo policyInfo = null;
            try
            {
                policyInfo = api.GetPolicyInfo(new PolicyIdentifier((int)policyImageId.Id.IdValue, CommonUtil.ToImageVersion(policyImageId.Version)));
            }
            catch (Exception e)
            {
                // The exception is swallowed here, so an API failure and a missing policy both end
                // in the same ArgumentException below.
                if (logger != null)
                {
                    logger.ErrorFormat("failed to call GetPolicyInfo, error: {0}", e.Message);
                }
            }

            if (policyInfo == null || policyInfo.PolicyIdentifier == null)
            {
                throw new ArgumentException(string.Format(Strings.PolicyNotExist, CommonUtil.ImageIdStr(policyImageId)), parameterName);
            }
            return policyInfo.PolicyIdentifier;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when GetContainers throws, so callers must handle
        /// null.
        /// </summary>
        public static IEnumerable<ContainerInfo> GetDevices(IList<ContainerId> deviceIds, IAdminApi api, ILogger logger = null)
        {
            IList<ContainerInfo> containers = null;
            try
            {
                containers = api.GetContainers(deviceIds);
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.DebugFormat("failed to call GetContainers, error: {0}", e.Message);
                }
            }
            return containers;
        }

        /// <summary>
        /// Queries pending devices in chunks of QueryPageSize ids. For example, 1,200 ids give
        /// three calls with 500, 500 and 200 ids. Each call asks for page 1 with a size of 500,
        /// which holds every match for a chunk of at most 500 ids. A null page or null element list
        /// adds nothing.
        /// </summary>
        public static IEnumerable<ContainerInfo> GetPendingDevices(IEnumerable<Id> pendingDevices, IAdminApi api, ILogger logger = null)
        {
            // Ids are boxed to object so the array can serve as the filter's In value.
            var tempDevices = pendingDevices.Select(id => (object)id.IdValue).ToList();
            var devices = new List<ContainerInfo>();

            try
            {
                while (tempDevices.Any())
                {
                    var batchQueryDevices = tempDevices.Take(QueryPageSize).ToArray();
                    var filterExp = FilterExpressions.Single(new FilterDescription(ElementProperties.CONTAINER_ID, QueryFilterOperator.In, (object)batchQueryDevices));

                    var pageProperties = new PageProperties()
                    {
                        Filter = filterExp,
                        PageIndex = 1,
                        PageSize = QueryPageSize,
                    };

                    var containerPage = api.NextContainers(ContainerType.Pending, pageProperties);
                    if (containerPage != null && containerPage.Elements != null)
                    {
                        devices.AddRange(containerPage.Elements);
                    }

                    // Dropping the queried chunk ends the loop once every id has been sent.
                    tempDevices = tempDevices.Skip(QueryPageSize).ToList();
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("failed to call NextContainers, error: {0}", e.Message);
                }
                // Rethrowing discards devices collected from earlier chunks, so the caller gets
                // either the full list or an exception.
                throw;
            }
            return devices;
        }

        ///<summary>
        ///Validate volume is exist.
        /// <exception cref="System.ArgumentException">when volume is not found.</exception> 
        /// </summary>
        public static void ValidateVolume(Id volumeId, IAdminApi api, string parameterName = "volume", ILogger logger = null)
        {
            CommonUtil.ValidateVolumeId(volumeId, parameterName);
            IList<VolumeWithCvdCount> volumes = null;
            try
            {
                volumes = api.GetVolumes(new List<int>() { (int)volumeId.IdValue });
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.DebugFormat("failed to call GetVolumes, error: {0}", e.Message);
                }
            }
            // A failed GetVolumes call and an empty result are both reported as a volume that does
            // not exist.
            if (volumes == null || !volumes.Any())
            {
                throw new ArgumentException(string.Format(Strings.VolumeNotExist, volumeId.IdValue), parameterName);
            }
        }
    }
}
