/*
 * Builds display labels for restriction element properties. These cover identity, validity dates,
 * what the user may do inside the VM, server polling and caching, password handling, warning
 * messages and counts. Each ElementProperties value is cast to int and paired with the text
 * ManagementStrings returns when the constructor runs. The instance table repeats most of these
 * settings with the same texts.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class RvmRestrictionElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmRestrictionElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.RVM_RESTRICTION_ID, ManagementStrings.Id());
            Add((int) ElementProperties.RVM_RESTRICTION_GUID, ManagementStrings.Guid());
            Add((int) ElementProperties.RVM_RESTRICTION_NAME, ManagementStrings.RestrictionName());
            Add((int) ElementProperties.RVM_RESTRICTION_DESCRIPTION, ManagementStrings.Description());
            Add((int) ElementProperties.RVM_RESTRICTION_EXPIRATION_DATE, ManagementStrings.ExpirationDate());
            Add((int) ElementProperties.RVM_RESTRICTION_ACTIVATION_DATE, ManagementStrings.ActivationDate());
            Add((int) ElementProperties.RVM_RESTRICTION_USB_PORTS, ManagementStrings.UsbPorts());
            Add((int) ElementProperties.RVM_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS, ManagementStrings.AllowSharedFoldersSetting());
            Add((int) ElementProperties.RVM_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS,ManagementStrings.AllowChangeMemoryAndCpuSettings());
            Add((int) ElementProperties.RVM_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS, ManagementStrings.AllowFileOperations());
            Add((int) ElementProperties.RVM_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS, ManagementStrings.AllowFileDragDropOperations());
            Add((int) ElementProperties.RVM_RESTRICTION_ALLOW_MULTIPLE_INSTANCES, ManagementStrings.AllowMultipleInstances());
            Add((int) ElementProperties.RVM_RESTRICTION_REQUIRE_PASSWORD_CHANGE, ManagementStrings.RequirePasswordChange());
            Add((int) ElementProperties.RVM_RESTRICTION_SERVER_POLLING, ManagementStrings.ServerPolling());
            // Composed label: the ServerPolling text, one space, then the Units text, so this
            // label always begins with the polling entry's label.
            Add((int) ElementProperties.RVM_RESTRICTION_SERVER_POLLING_UNITS,
                ManagementStrings.ServerPolling() + " " + ManagementStrings.Units());
            // RVM_RESTRICTION_NUM_VMS is shown with the InstanceCount text.
            Add((int) ElementProperties.RVM_RESTRICTION_NUM_VMS, ManagementStrings.InstanceCount());
            Add((int) ElementProperties.RVM_RESTRICTION_CACHE_LIFETIME, ManagementStrings.CacheLifetime());
            Add((int) ElementProperties.RVM_RESTRICTION_SERVER_URL, ManagementStrings.ServerUrl());
            // The password and its salt are separate entries; the salt label is the Password text
            // followed by a space and the Salt text.
            Add((int) ElementProperties.RVM_RESTRICTION_RESTRICTION_PASSWORD, ManagementStrings.Password());
            Add((int) ElementProperties.RVM_RESTRICTION_PASSWORD_SALT, ManagementStrings.Password() + " " + ManagementStrings.Salt());
            // The expiration message, the warning message text, whether the warning is shown, and
            // the warning time are four distinct entries, each with its own label.
            Add((int) ElementProperties.RVM_RESTRICTION_EXPIRATION_MESSAGE, ManagementStrings.ExpirationMessage());
            Add((int) ElementProperties.RVM_RESTRICTION_SHOW_WARNING_MESSAGE, ManagementStrings.ShowWarningMsg());
            Add((int) ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TEXT, ManagementStrings.WarningMsgText());
            Add((int) ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TIME, ManagementStrings.WarningMsgTime());
            Add((int) ElementProperties.RVM_RESTRICTION_VERSION, ManagementStrings.Version());
            // RVM_RESTRICTION_ENTITLEMENT_COUNT holds a count but uses the plural Entitlements
            // text rather than a number-of wording.
            Add((int) ElementProperties.RVM_RESTRICTION_ENTITLEMENT_COUNT, ManagementStrings.Entitlements());
            Add((int) ElementProperties.RVM_RESTRICTION_OPTIMIZE_CPU_AND_MEMORY, ManagementStrings.OptimizeCpuAndMemory());
            Add((int) ElementProperties.RVM_RESTRICTION_ALLOW_VIRTUAL_SWITCH, ManagementStrings.VirtualSwitch());
            Add((int) ElementProperties.RVM_RESTRICTION_CONNECTION_TYPE, ManagementStrings.ConnectionType());
        }
    }
}
