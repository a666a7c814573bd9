/*
 * Program list view that holds a machine inventory and security products, each with get and set
 * methods, plus flags for visibility and selection.
 */
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Controls
{
    public interface IProgramListControl
    {
        bool Selectable { get; set; }

        MachineInventory GetMachineInventory();

        void SetMachineInventory(MachineInventory inv);

        SecurityProducts GetSecurityProducts();

        void SetSecurityProducts(SecurityProducts products);

        void ShowSecurityProducts(bool show);
    }
}
