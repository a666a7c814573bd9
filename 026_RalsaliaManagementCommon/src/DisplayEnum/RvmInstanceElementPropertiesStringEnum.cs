/*
 * Builds the display-label table for instance element properties, the longest table here. Its keys
 * cover the instance itself, its user and machine, its sync and revocation state, and a copy of
 * the restriction settings that apply to it. Each key is cast to int and paired with
 * ManagementStrings text at construction. Many restriction entries use the same texts as the
 * restriction table, so the two tables label matching settings alike.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class RvmInstanceElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmInstanceElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.RVM_INSTANCE_ID, ManagementStrings.Id());
            Add((int) ElementProperties.RVM_INSTANCE_GUID, ManagementStrings.Guid());
            // User SID and user name are separate entries, so both can be labelled for one
            // instance.
            Add((int)ElementProperties.RVM_INSTANCE_USER_SID, ManagementStrings.UserSid());
            Add((int)ElementProperties.RVM_INSTANCE_USER_NAME, ManagementStrings.UserName());
            Add((int)ElementProperties.RVM_INSTANCE_MACHINE_NAME, ManagementStrings.MachineName());
            // RVM_INSTANCE_MODE is labelled with the generic Status text rather than a
            // mode-specific one.
            Add((int) ElementProperties.RVM_INSTANCE_MODE, ManagementStrings.Status());
            Add((int) ElementProperties.RVM_INSTANCE_PROGRESS, ManagementStrings.Progress());
            Add((int) ElementProperties.RVM_INSTANCE_LAST_SYNC, ManagementStrings.LastSync());
            // References to other records get composed labels: the related item's text, a space,
            // then the Id text.
            Add((int) ElementProperties.RVM_INSTANCE_ENTITLEMENT_ID, ManagementStrings.Entitlement() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_ID, ManagementStrings.RestrictionName() + " " + ManagementStrings.Id());
            Add((int)ElementProperties.RVM_INSTANCE_REVOKED, ManagementStrings.Revoked());
            // The revocation user and time share the Revoking text as a prefix, joined to the User
            // and Time texts with a space.
            Add((int)ElementProperties.RVM_INSTANCE_REVOKING_USER, ManagementStrings.Revoking()+" "+ManagementStrings.User());
            Add((int)ElementProperties.RVM_INSTANCE_REVOKING_TIME, ManagementStrings.Revoking() + " " + ManagementStrings.Time());
            Add((int)ElementProperties.RVM_INSTANCE_OBSOLETE, ManagementStrings.Obsolete());
            // From here the entries mirror restriction settings; the expiration and activation
            // dates use the same texts as the restriction table.
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_NAME, ManagementStrings.RestrictionName());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_EXPIRATION_DATE, ManagementStrings.ExpirationDate());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_ACTIVATION_DATE, ManagementStrings.ActivationDate());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_USB_PORTS, ManagementStrings.UsbPorts());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS, ManagementStrings.AllowSharedFoldersSetting());
            Add((int)ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS, ManagementStrings.AllowChangeMemoryAndCpuSettings());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS, ManagementStrings.AllowFileOperations());
            Add((int)ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS, ManagementStrings.AllowFileDragDropOperations());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_MULTIPLE_INSTANCES, ManagementStrings.AllowMultipleInstances());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_REQUIRE_PASSWORD_CHANGE, ManagementStrings.RequirePasswordChange());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING, ManagementStrings.ServerPolling());
            // The polling interval and its units are two entries; the units label is the
            // ServerPolling text followed by a space and the Units text.
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING_UNITS, ManagementStrings.ServerPolling() + " " + ManagementStrings.Units());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_CACHE_LIFETIME, ManagementStrings.CacheLifetime());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_URL, ManagementStrings.ServerUrl());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_PASSWORD_SALT, ManagementStrings.Password() + " " + ManagementStrings.Salt());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_SHOW_WARNING_MESSAGE, ManagementStrings.ShowWarningMsg());
            Add((int) ElementProperties.RVM_INSTANCE_RESTRICTION_VERSION, ManagementStrings.Version());
            // The source VM name is composed here from the SourceVm and Name texts, whereas the
            // entitlement table uses the single SourceVmName text.
            Add((int)ElementProperties.RVM_INSTANCE_SOURCE_VM_NAME, ManagementStrings.SourceVm() + " " + ManagementStrings.Name());
            // The last three entries repeat restriction options (CPU and memory optimization,
            // virtual switch and connection type) with the restriction table's texts.
            Add((int) ElementProperties.RVM_INSTANCE_OPTIMIZE_CPU_AND_MEMORY, ManagementStrings.OptimizeCpuAndMemory());
            Add((int) ElementProperties.RVM_INSTANCE_ALLOW_VIRTUAL_SWITCH, ManagementStrings.VirtualSwitch());
            Add((int) ElementProperties.RVM_INSTANCE_CONNECTION_TYPE, ManagementStrings.ConnectionType());
        }
    }
}
