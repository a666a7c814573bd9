using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for restrictions. Entries mirror the Instance table so that the same setting
    /// shows the same header in both views.
    /// </summary>
    public class RvmRestrictionElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmRestrictionElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Restriction_Id, ManagementStrings.Id());
            Add((int) ElementProperties.Restriction_Guid, ManagementStrings.Guid());
            Add((int) ElementProperties.Restriction_RestrictionName, ManagementStrings.RestrictionName());
            Add((int) ElementProperties.Restriction_Description, ManagementStrings.Description());
            Add((int) ElementProperties.Restriction_ExpirationDate, ManagementStrings.ExpirationDate());
            Add((int) ElementProperties.Restriction_ActivationDate, ManagementStrings.ActivationDate());
            Add((int) ElementProperties.Restriction_UsbPorts, ManagementStrings.UsbPorts());
            Add((int) ElementProperties.Restriction_AllowFileOperations, ManagementStrings.AllowSharedFoldersSetting());
            // The key and label names differ. The header shown is the label method's text, kept
            // identical to Instance_AllowMemAndCpuUserAdjustments.
            Add((int) ElementProperties.Restriction_AllowMemAndCpuUserAdjustments,ManagementStrings.AllowChangeMemoryAndCpuSettings());
            Add((int) ElementProperties.Restriction_AllowFileDragDropOperations, ManagementStrings.AllowFileOperations());
            Add((int) ElementProperties.Restriction_AllowFileSaveLocal, ManagementStrings.AllowFileDragDropOperations());
            Add((int) ElementProperties.Restriction_AllowMultipleInstances, ManagementStrings.AllowMultipleInstances());
            Add((int) ElementProperties.Restriction_RequirePasswordChange, ManagementStrings.RequirePasswordChange());
            Add((int) ElementProperties.Restriction_ServerPolling, ManagementStrings.ServerPolling());
            Add((int) ElementProperties.Restriction_ServerPollingUnit,
                ManagementStrings.ServerPolling() + " " + ManagementStrings.Units());
            Add((int) ElementProperties.Restriction_InstanceCount, ManagementStrings.InstanceCount());
            Add((int) ElementProperties.Restriction_CacheLifetime, ManagementStrings.CacheLifetime());
            Add((int) ElementProperties.Restriction_ServerUrl, ManagementStrings.ServerUrl());
            Add((int) ElementProperties.Restriction_Password, ManagementStrings.Password());
            Add((int) ElementProperties.Restriction_PasswordSalt, ManagementStrings.Password() + " " + ManagementStrings.Salt());
            Add((int) ElementProperties.Restriction_ExpirationMessage, ManagementStrings.ExpirationMessage());
            Add((int) ElementProperties.Restriction_ShowWarningMsg, ManagementStrings.ShowWarningMsg());
            Add((int) ElementProperties.Restriction_WarningMsgText, ManagementStrings.WarningMsgText());
            Add((int) ElementProperties.Restriction_WarningMsgTime, ManagementStrings.WarningMsgTime());
            Add((int) ElementProperties.Restriction_Version, ManagementStrings.Version());
            // The label text is Entitlements, not a source-VM label. The header is whatever that
            // method returns.
            Add((int) ElementProperties.Restriction_SourceVm, ManagementStrings.Entitlements());
            Add((int) ElementProperties.Restriction_OptimizeCpuAndMemory, ManagementStrings.OptimizeCpuAndMemory());
            Add((int) ElementProperties.Restriction_VirtualSwitch, ManagementStrings.VirtualSwitch());
            Add((int) ElementProperties.Restriction_ConnectionType, ManagementStrings.ConnectionType());
        }
    }
}
