namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Signatures;

    /// <summary>
    /// Fix mode: a CVD's devices are suspended while a tool repairs its files on the volume, and
    /// afterwards the signatures the repair wrote are dropped from the volume's persistent caches
    /// and the devices resumed. A layer is repaired the same way on each of its volumes.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        /// <summary>
        /// The CVD's folder on its volume, once no task works on the CVD and its devices are
        /// suspended.
        /// </summary>
        public string PrepareForCvdFixMode(PvdId cvdId) {
            var cvd = storage.RunQuery(s => commonStorageOperations.GetCvdWithLayersAndVolume(s, cvdId));
            validate.ValidateCvdNotNull(cvdId, cvd, ServerEventMajorCode.GENERAL_ERROR);
            taskMonitor.VerifyNoTasksInProgress(cvdId, ServerEventMajorCode.GENERAL_ERROR);
            serverCommonEnvironment.GetDeviceOperations().SuspendCvdDevices(cvdId);
            return cvd.Volume.Path.ConcatPath(cvdId.ConstructCvdPath());
        }

        public void FinishCvdFixMode(PvdId cvdId, bool leaveCvdManuallySuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures) {
            var cvd = storage.RunQuery(s => commonStorageOperations.GetCvdWithLayersAndVolume(s, cvdId));
            validate.ValidateCvdNotNull(cvdId, cvd, ServerEventMajorCode.GENERAL_ERROR);
            UpdatePersistentCaches(new[] { cvd.Volume.Id }, dataSignatures, metaSignatures);
            if (leaveCvdManuallySuspended) {
                return;
            }
            storage.RunUpdate(s => {
                foreach (var container in commonStorageOperations.ListContainers(s, cvdId, true).Where(c => c.State == ContainerMode.ManuallySuspended)) {
                    commonStorageOperations.SetContainerState(s, container.ContainerId, ContainerMode.Resumed);
                }
            });
        }

        public void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Signature> dataSignatures, IList<Signature> metaSignatures) {
            var volumes = storage.RunQuery(s => {
                var layer = commonStorageOperations.GetBaseImageByBiIdentifier(s, imageIdentifier, false);
                validate.BaseImageExists(imageIdentifier, layer, ServerEventMajorCode.GENERAL_ERROR);
                return commonStorageOperations.GetLayerVolumes(s, imageIdentifier);
            });
            UpdatePersistentCaches(volumes.Select(v => v.Id), dataSignatures, metaSignatures);
        }

        private static void UpdatePersistentCaches(IEnumerable<int> volumeIds, IList<Signature> dataSignatures, IList<Signature> metaSignatures) {
            var ids = volumeIds.ToList();
            ManagementEnvironment.GetVolumeMounter().UpdatePersistentCaches(
                ids.ToDictionary(id => id, id => (IEnumerable<Signature>)dataSignatures),
                ids.ToDictionary(id => id, id => (IEnumerable<Signature>)metaSignatures));
        }
    }
}
