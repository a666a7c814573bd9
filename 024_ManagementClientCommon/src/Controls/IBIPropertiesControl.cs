/*
 * Properties view for a base image. It is fed through write-only setters for the image, its
 * inventory and an inventory-missing flag.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IBIPropertiesControl
    {
        ILicenseKeyControl LicenseKeyControl { get; }

        MachineInventory Inventory { set; }

        bool InventoryNotAvailable { set; }

        BaseImageInfo BaseImage { set; }

        bool IsEnabled { get; set; }
    }
}
