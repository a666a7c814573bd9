/*
 * Builds display labels for driver element properties, registering twelve ElementProperties
 * values, cast to int, with the text ManagementStrings returns when the constructor runs.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class DriverElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public DriverElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.DRIVER_ID, ManagementStrings.Id());
            Add((int) ElementProperties.DRIVER_CLASS_NAME, ManagementStrings.Class());
            Add((int) ElementProperties.DRIVER_INF_NAME, ManagementStrings.InfName());
            Add((int) ElementProperties.DRIVER_CLASS_GUID, ManagementStrings.Guid());
            // DRIVER_DATE gets the creation-date label and DRIVER_IMPORT_DATE gets the import-date
            // label, so the two date properties read differently.
            Add((int) ElementProperties.DRIVER_DATE, ManagementStrings.CreationDate());
            Add((int) ElementProperties.DRIVER_IMPORT_DATE, ManagementStrings.ImportDate());
            Add((int) ElementProperties.DRIVER_VERSION, ManagementStrings.Version());
            Add((int) ElementProperties.DRIVER_PLATFORMS, ManagementStrings.Platforms());
            Add((int) ElementProperties.DRIVER_PROVIDER, ManagementStrings.Provider());
            // DRIVER_BOOT maps to the BootCritical text and DRIVER_PNPIDS maps to the PnpIds text.
            Add((int) ElementProperties.DRIVER_BOOT, ManagementStrings.BootCritical());
            Add((int) ElementProperties.DRIVER_PNPIDS, ManagementStrings.PnpIds());
            Add((int) ElementProperties.DRIVER_ENABLED, ManagementStrings.Enabled());
        }
    }
}
