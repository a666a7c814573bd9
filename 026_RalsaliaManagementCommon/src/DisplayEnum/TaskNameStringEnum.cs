/*
 * Maps every TaskName member to a ManagementStrings label, stores the keys as bytes, and verifies
 * at construction that no member was left out. Many labels use wording that differs from the
 * member names, mostly layer wording in place of base image, so this table is where a task's
 * on-screen name is set. SerializableAttribute isn't inherited, so the mark here applies to this
 * class only.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class TaskNameStringEnum : DisplayEnum<byte>
    {
        public TaskNameStringEnum()
        {
            // Keys are byte casts of TaskName, so lookups against this table use byte keys.
            Add((byte)TaskName.ArchiveCvd, ManagementStrings.ArchiveCvd());
            // BI wording becomes layer wording: CaptureBI shows the CaptureBaseLayer text, and
            // PrepareBi and CreateReferenceCvdFromBi follow the same pattern.
            Add((byte)TaskName.CaptureBI, ManagementStrings.CaptureBaseLayer());
            Add((byte)TaskName.RemoveCvd, ManagementStrings.DeleteCvd());
            // AssignDevice shows the text for assigning an existing CVD to a device.
            Add((byte)TaskName.AssignDevice, ManagementStrings.AssignAnExistingCvdToDevice());
            Add((byte)TaskName.RevertCvd, ManagementStrings.RevertCvd());
            Add((byte)TaskName.TestBIRulesDraft, ManagementStrings.TestRulesDraft());
            Add((byte)TaskName.AssignBaseImage, ManagementStrings.AssignBaseLayer());
            Add((byte)TaskName.AssignAppLayer, ManagementStrings.UpdateAppLayers());
            Add((byte)TaskName.Enforce, ManagementStrings.EnforceAllLayers());
            Add((byte)TaskName.RemoveApp, ManagementStrings.RemoveAppLayer());
            Add((byte)TaskName.MoveCvd, ManagementStrings.MoveCvdToADifferentVolume());
            Add((byte)TaskName.RemoveVolume, ManagementStrings.RemoveVolume());
            Add((byte)TaskName.CreateReferenceCvdFromBi, ManagementStrings.CreateReferenceCVDFromLayer());
            Add((byte)TaskName.ForceRemoveVolume, ManagementStrings.ForceRemoveVolume());
            Add((byte)TaskName.ImportDrivers, ManagementStrings.ImportDrivers());
            Add((byte)TaskName.MoveServiceFiles, ManagementStrings.MoveServiceFiles());
            Add((byte)TaskName.CollectSysreports, ManagementStrings.CollectSysreports());
            Add((byte)TaskName.MigrateDownloadOnly, ManagementStrings.MigrationDownloadOnly());
            Add((byte)TaskName.Migration, ManagementStrings.Migration());
            Add((byte)TaskName.PrepareBi, ManagementStrings.PrepareLayer());
            Add((byte)TaskName.DeviceProvisioning, ManagementStrings.DeviceProvisioning());
            Add((byte)TaskName.CaptureAppLayer, ManagementStrings.CaptureAppLayer());
            Add((byte)TaskName.RunReport, ManagementStrings.RunReport());
            Add((byte)TaskName.VirtulDiskAppCapture, ManagementStrings.CaptureAppLayerFromVirtualDisk());
            Add((byte)TaskName.BaseImageDownloadOnly, ManagementStrings.BaseLayerDownloadOnly());
            Add((byte)TaskName.AppLayerDownloadOnly, ManagementStrings.AppLayerDownloadOnly());
            Add((byte)TaskName.ApplyLayers, ManagementStrings.ApplyLayers());
            Add((byte)TaskName.ExportSystemSettings, ManagementStrings.ExportSystemSettings());
            Add((byte)TaskName.ImportSystemSettings, ManagementStrings.ImportSystemSettings());
            Add((byte)TaskName.DeviceProvisioningDownloadOnly, ManagementStrings.DeviceProvisioningDownloadOnly());

            // Enum.GetValues counts every declared TaskName name. With thirty Adds above, a
            // thirty-first member without an entry makes the counts differ and construction throws
            // ArgumentException.
            if (Enum.GetValues(typeof(TaskName)).Length != Values.Count)
                throw new ArgumentException("One of TaskName enum name was not assigned");
        }
    }
}
