using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for remote VM instances. Several permission keys reuse restriction label
    /// texts, so both tables show identical headers for matching settings.
    /// </summary>
    public class RvmInstanceElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmInstanceElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Instance_ID, ManagementStrings.Id());
            Add((int) ElementProperties.Instance_GUID, ManagementStrings.Guid());
            Add((int)ElementProperties.Instance_UserSID, ManagementStrings.UserSid());
            Add((int)ElementProperties.Instance_UserName, ManagementStrings.UserName());
            Add((int)ElementProperties.Instance_MachineName, ManagementStrings.MachineName());
            Add((int) ElementProperties.Instance_Status, ManagementStrings.Status());
            Add((int) ElementProperties.Instance_Progress, ManagementStrings.Progress());
            Add((int) ElementProperties.Instance_LastSync, ManagementStrings.LastSync());
            // Composite labels take the form "<word> <word>", for example "Entitlement Id". The
            // order of the parts is fixed in code.
            Add((int) ElementProperties.Instance_EntitlementID, ManagementStrings.Entitlement() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.Instance_RestrictionID, ManagementStrings.RestrictionName() + " " + ManagementStrings.Id());
            Add((int)ElementProperties.Instance_IsRevoked, ManagementStrings.Revoked());
            Add((int)ElementProperties.Instance_RevokingUserName, ManagementStrings.Revoking()+" "+ManagementStrings.User());
            Add((int)ElementProperties.Instance_RevokingTime, ManagementStrings.Revoking() + " " + ManagementStrings.Time());
            Add((int)ElementProperties.Instance_Obsolete, ManagementStrings.Obsolete());
            Add((int) ElementProperties.Instance_RestrictionName, ManagementStrings.RestrictionName());
            Add((int) ElementProperties.Instance_ExpirationDate, ManagementStrings.ExpirationDate());
            Add((int) ElementProperties.Instance_ActivationDate, ManagementStrings.ActivationDate());
            Add((int) ElementProperties.Instance_UsbPorts, ManagementStrings.UsbPorts());
            // The key and label names differ. The displayed header is whatever the label method on
            // the right returns, and it matches the Restriction table entry for the same setting.
            Add((int) ElementProperties.Instance_AllowFileOperations, ManagementStrings.AllowSharedFoldersSetting());
            Add((int)ElementProperties.Instance_AllowMemAndCpuUserAdjustments, ManagementStrings.AllowChangeMemoryAndCpuSettings());
            Add((int) ElementProperties.Instance_AllowFileDragDropOperations, ManagementStrings.AllowFileOperations());
            Add((int)ElementProperties.Instance_AllowFileSaveLocal, ManagementStrings.AllowFileDragDropOperations());
            Add((int) ElementProperties.Instance_AllowMultipleInstances, ManagementStrings.AllowMultipleInstances());
            Add((int) ElementProperties.Instance_RequirePasswordChange, ManagementStrings.RequirePasswordChange());
            Add((int) ElementProperties.Instance_ServerPolling, ManagementStrings.ServerPolling());
            // Label is "<ServerPolling> <Units>", naming the unit column that sits beside the
            // polling value.
            Add((int) ElementProperties.Instance_ServerPollingUnit, ManagementStrings.ServerPolling() + " " + ManagementStrings.Units());
            Add((int) ElementProperties.Instance_CacheLifetime, ManagementStrings.CacheLifetime());
            Add((int) ElementProperties.Instance_ServerUrl, ManagementStrings.ServerUrl());
            Add((int) ElementProperties.Instance_PasswordSalt, ManagementStrings.Password() + " " + ManagementStrings.Salt());
            Add((int) ElementProperties.Instance_ShowWarningMsg, ManagementStrings.ShowWarningMsg());
            Add((int) ElementProperties.Instance_Version, ManagementStrings.Version());
            Add((int)ElementProperties.Instance_SourceVmName, ManagementStrings.SourceVm() + " " + ManagementStrings.Name());
            Add((int) ElementProperties.Instance_OptimizeCpuAndMemory, ManagementStrings.OptimizeCpuAndMemory());
            Add((int) ElementProperties.Instance_VirtualSwitch, ManagementStrings.VirtualSwitch());
            Add((int) ElementProperties.Instance_ConnectionType, ManagementStrings.ConnectionType());
        }
    }
}
