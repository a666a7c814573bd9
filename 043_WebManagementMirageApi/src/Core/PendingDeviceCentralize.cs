/*
 * Turns pending devices into new Cvds by asking the admin API to assign their containers, then
 * reports one result per requested device id, in request order. A results dictionary keyed by
 * device id value is built first. GetValidPendingDeviceId marks unusable devices with faults and
 * returns the container ids worth submitting, presetting a failure on each of them. After the
 * assignment call, reported devices are flipped to success; when the call throws, the current
 * device state is queried to find any that now have a PvdId.
 */
namespace Web.Management.MirageApi.Core
{
    using System.Linq;
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Faults;

    using General = Web.Management.MirageApi.Types;
    

    public class PendingDeviceCentralize
    {
        private readonly IAdminApi api;

        public PendingDeviceCentralize(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        /// <summary>
        /// volumeId is optional and is validated only when given; policyId is resolved before the
        /// try, so any exception from resolving it reaches the caller.
        /// </summary>
        public General.BatchResult DoCentralization(General.Id[] deviceIds, General.ImageId policyId, General.Id volumeId)
        {
            if (volumeId != null)
            {
                DeviceOperationUtil.ValidateVolume(volumeId, this.api, "volumeId", null);
            }

            // Entries are keyed by device id value and are read back in input order at the end.
            var results = DeviceOperationUtil.InitOperationResults(deviceIds, "deviceIds");
            var containerIds = this.GetValidPendingDeviceId(deviceIds, results);
            if (containerIds != null && containerIds.Any())
            {
                IList<CvdDevicePair> cvdDeviceInfoPairs = null;
                bool throwError = false;
                var rawPolicyId = DeviceOperationUtil.GetPolicyIdentifier(policyId, this.api, "policyId", logger);
                try
                {
                    // No app images and an invalid license identifier are sent; -1 is sent as the
                    // volume when no volumeId is given.
                    var imageIdentifiers = new ImageIdentifier[0];
                    var licenseIdentifier = ImageIdentifier.InvalidImageIdentifier;
                    int rawVolumeId = volumeId != null ? (int)volumeId.IdValue : -1;
                    cvdDeviceInfoPairs = api.AssignContainerToNewCvd(containerIds, rawPolicyId, licenseIdentifier, imageIdentifiers, rawVolumeId);
                }
                catch (Exception err)
                {
                    // The exception is logged, not thrown; the devices are re-read below, and any
                    // that now have a positive PvdId are reported as successes.
                    throwError = true;
                    logger.DebugFormat("failed to call AssignContainerToNewCvd, error: {0}", err.Message);
                }

                if (throwError)
                {
                    // A device counts as centralized when it has a positive PvdId; its result then
                    // carries that PvdId and drops the preset fault.
                    var devices = DeviceOperationUtil.GetDevices(containerIds, this.api, logger);
                    if (devices != null)
                    {
                        foreach (var device in devices)
                        {
                            if (device != null && device.PvdId != null && device.PvdId.Id > 0
                                && device.ContainerId != null && device.ContainerId.Id > 0)
                            {
                                var id = device.PvdId.Id;
                                var devId = device.ContainerId.Id;
                                if (results.ContainsKey(devId))
                                {
                                    results[devId].Fault = null;
                                    results[devId].Result = id;
                                    results[devId].Success = true;
                                }
                            }
                        }
                    }
                }
                else if (cvdDeviceInfoPairs != null && cvdDeviceInfoPairs.Any())
                {
                    // Each returned pair maps a device id to its new CvdId, and that device's
                    // entry becomes a success holding the CvdId. Devices absent from the pairs
                    // keep the FailedToCreateCvd fault set during filtering.
                    foreach (var pair in cvdDeviceInfoPairs)
                    {
                        if (pair != null && pair.CvdId != null && pair.DeviceId != null)
                        {
                            var id = pair.CvdId.Id;
                            var devId = pair.DeviceId.Id;
                            if (results.ContainsKey(devId))
                            {
                                results[devId].Fault = null;
                                results[devId].Result = id;
                                results[devId].Success = true;
                            }
                        }
                    }
                }
            }

            // Result i matches deviceIds[i]; repeated ids share one entry.
            General.OperationResult[] output = new General.OperationResult[deviceIds.Length];
            for (int i = 0; i < deviceIds.Length; ++i)
            {
                output[i] = results[deviceIds[i].IdValue];
            }

            return new General.BatchResult { results = output };
        }

        /// <summary>
        /// Get all the valid pending device ids in this operation.
        /// If a device id is not valid, mark the operation result as failed.
        /// Return a list of valid pending device container ids.
        /// </summary>
        private IList<ContainerId> GetValidPendingDeviceId(IEnumerable<General.Id> pendingDevices, Dictionary<long, General.OperationResult> results)
        {
            // A null lookup returns null, which the caller treats as having no valid devices, so
            // every entry stays as initialised.
            var pendingDeviceInfos = DeviceOperationUtil.GetPendingDevices(pendingDevices, this.api, logger);
            if (pendingDeviceInfos == null)
            {
                return null;
            }

            var containerIds = new List<ContainerId>();
            foreach (var pendingDevice in pendingDeviceInfos)
            {
                // Devices without a positive container id, or whose id was not requested, are
                // skipped and keep their initial results.
                if (pendingDevice != null && pendingDevice.ContainerId != null && pendingDevice.ContainerId.Id > 0)
                {
                    var id = pendingDevice.ContainerId.Id;

                    if (results.ContainsKey(id))
                    {
                        // check if device WinPe 32bit OS or not
                        if (pendingDevice.OsVersion == (int)OSVersion.WinPe)
                        {
                            // WinPe is checked before the pending state, so a WinPe device that
                            // also has a PvdId reports the WinPe fault.
                            results[id].Fault = new Faults.MethodFault(string.Format(Strings.DeviceWinPeDoesnotSupportCe, id));
                        }
                        // check if the device is really a pending device (including device existence validation)
                        else if (pendingDevice.PvdId != null)
                        {
                            results[id].Fault = new Faults.MethodFault(string.Format(Strings.NotPendingDevice, id));
                        }
                        else
                        {
                            // The failure is set in advance and cleared only if the assignment
                            // later reports this device, so a device the API silently omits still
                            // shows as failed.
                            results[id].Fault = new Faults.MethodFault(string.Format(Strings.FailedToCreateCvd, id));

                            containerIds.Add(new ContainerId() { Id = id });
                        }
                    }
                }
            }

            return containerIds;
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PendingDeviceProvision));
    }
}
