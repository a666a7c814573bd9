using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Keyed by byte. Each TaskName value is truncated to its low 8 bits, so members must stay
    /// within 0–255 to remain distinct keys.
    /// </summary>
    [Serializable]
    public class TaskNameStringEnum : DisplayEnum<byte>
    {
        public TaskNameStringEnum()
        {
            // Labels are longer descriptive phrases where the member name is terse, for example
            // AssignCVD shows the "assign existing CVD to device" text.
            Add((byte)TaskName.ArchiveCVD, ManagementStrings.ArchiveCvd());
            Add((byte)TaskName.CaptureBaselayer, ManagementStrings.CaptureBaseLayer());
            Add((byte)TaskName.DeleteCVD, ManagementStrings.DeleteCvd());
            Add((byte)TaskName.AssignCVD, ManagementStrings.AssignAnExistingCvdToDevice());
            Add((byte)TaskName.RevertCVD, ManagementStrings.RevertCvd());
            Add((byte)TaskName.TestRulesDraft, ManagementStrings.TestRulesDraft());
            Add((byte)TaskName.AssignBaselayer, ManagementStrings.AssignBaseLayer());
            Add((byte)TaskName.UpdateAppLayers, ManagementStrings.UpdateAppLayers());
            Add((byte)TaskName.EnforceAllLayers, ManagementStrings.EnforceAllLayers());
            Add((byte)TaskName.RemoveAppLayer, ManagementStrings.RemoveAppLayer());
            Add((byte)TaskName.DedupeMoveCVD, ManagementStrings.MoveCvdToADifferentVolume());
            Add((byte)TaskName.RemoveVolume, ManagementStrings.RemoveVolume());
            Add((byte)TaskName.CreateReferenceCVD, ManagementStrings.CreateReferenceCVDFromLayer());
            Add((byte)TaskName.ForceRemoveVolume, ManagementStrings.ForceRemoveVolume());
            Add((byte)TaskName.ImportDrivers, ManagementStrings.ImportDrivers());
            Add((byte)TaskName.MoveServiceFiles, ManagementStrings.MoveServiceFiles());
            Add((byte)TaskName.CollectSysreports, ManagementStrings.CollectSysreports());
            Add((byte)TaskName.MigrationDownloadOnly, ManagementStrings.MigrationDownloadOnly());
            Add((byte)TaskName.Migration, ManagementStrings.Migration());
            Add((byte)TaskName.PrepareLayer, ManagementStrings.PrepareLayer());
            Add((byte)TaskName.DeviceProvisioning, ManagementStrings.DeviceProvisioning());
            Add((byte)TaskName.CaptureAppLayer, ManagementStrings.CaptureAppLayer());
            Add((byte)TaskName.RunReport, ManagementStrings.RunReport());
            Add((byte)TaskName.CaptureAppLayerFromVirtualDisk, ManagementStrings.CaptureAppLayerFromVirtualDisk());
            Add((byte)TaskName.BaseLayerDownloadOnly, ManagementStrings.BaseLayerDownloadOnly());
            Add((byte)TaskName.AppLayerDownloadOnly, ManagementStrings.AppLayerDownloadOnly());
            Add((byte)TaskName.ApplyLayers, ManagementStrings.ApplyLayers());
            Add((byte)TaskName.ExportSystemSettings, ManagementStrings.ExportSystemSettings());
            Add((byte)TaskName.ImportSystemSettings, ManagementStrings.ImportSystemSettings());
            Add((byte)TaskName.DeviceProvisioningDownloadOnly, ManagementStrings.DeviceProvisioningDownloadOnly());

            // Throws if the entry count differs from the number of declared TaskName members. A
            // member added without a line here breaks construction.
            if (Enum.GetValues(typeof(TaskName)).Length != Values.Count)
                throw new ArgumentException("One of TaskName enum name was not assigned");
        }
    }
}
