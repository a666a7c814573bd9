using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// What kind of assignment a layer gets from a task.
    /// </summary>
    public static class BiAssignmentUtils
    {
        /// <summary>
        /// A base layer or an app layer assignment (an app or OEM layer is an app layer), made a
        /// migration, a device provisioning or a download only assignment by the task that
        /// assigns it.
        /// </summary>
        public static AssignmentType CalcAssignmentType(BaseImage layer, TaskName taskName)
        {
            AssignmentType type = (layer.LayerType == LayerType.Base ? AssignmentType.BaseLayer : AssignmentType.AppLayer) |
                                  AssignmentType.AssignLayer;
            switch (taskName)
            {
                case TaskName.Migration:
                    type |= AssignmentType.Migration;
                    break;
                case TaskName.MigrateDownloadOnly:
                    type |= AssignmentType.Migration | AssignmentType.DownloadOnly;
                    break;
                case TaskName.DeviceProvisioning:
                    type |= AssignmentType.DeviceProvisioning;
                    break;
                case TaskName.DeviceProvisioningDownloadOnly:
                    type |= AssignmentType.DeviceProvisioning | AssignmentType.DownloadOnly;
                    break;
                case TaskName.BaseImageDownloadOnly:
                case TaskName.AppLayerDownloadOnly:
                    type |= AssignmentType.DownloadOnly;
                    break;
            }
            return type;
        }
    }
}
