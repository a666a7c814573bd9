/*
 * Holds what AppConverter.ImportFromAppStack returns: layer deltas, the hard-link store and the
 * manifest; fileOpener is not set there.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.AppConvert
{
    public class AppStackIngredients
    {
        public MachineInventory machineInventory;
        public DllProductId[] dllProductIds;
        public DriverBundle driverBundle;
        public HardLinkStore hardLinkStore;
        public IStreamingManifest manifest;
        public IFileOpener fileOpener;
    }
}
