using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for drivers. Each ElementProperties member maps to exactly one label, and
    /// several tables reuse the generic Id and Version texts.
    /// </summary>
    public class DriverElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public DriverElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Driver_ID, ManagementStrings.Id());
            Add((int) ElementProperties.Driver_Class, ManagementStrings.Class());
            Add((int) ElementProperties.Driver_InfName, ManagementStrings.InfName());
            Add((int) ElementProperties.Driver_Guid, ManagementStrings.Guid());
            Add((int) ElementProperties.Driver_CreationDate, ManagementStrings.CreationDate());
            Add((int) ElementProperties.Driver_ImportDate, ManagementStrings.ImportDate());
            Add((int) ElementProperties.Driver_Version, ManagementStrings.Version());
            Add((int) ElementProperties.Driver_Platforms, ManagementStrings.Platforms());
            Add((int) ElementProperties.Driver_Provider, ManagementStrings.Provider());
            Add((int) ElementProperties.Driver_BootCritical, ManagementStrings.BootCritical());
            Add((int) ElementProperties.Driver_Ids, ManagementStrings.PnpIds());
            Add((int) ElementProperties.Driver_Status, ManagementStrings.Enabled());
        }
    }
}
