using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The plain holder of one image's ingredients. Any part may be null: restore ingredients, for
    /// instance, may carry only the certificate map.
    /// </summary>
    public class ImageIngredients : IImageIngredients
    {
        public ImageIngredients()
        {
        }

        public ImageIngredients(ImageIdentifier identifier, IStreamingManifest manifest, IMacroExpander macroExpander,
            HardLinkVolumeMap hardLinkMap, MachineInventory inventory, Dictionary<string, HashSet<string>> dllProductIdsMap,
            ICertificateStore certificateBundleMap = null)
        {
            Identifier = identifier;
            Manifest = manifest;
            MacroExpander = macroExpander;
            HardLinkMap = hardLinkMap;
            Inventory = inventory;
            DllProductIdsMap = dllProductIdsMap;
            CertificateBundleMap = certificateBundleMap;
        }

        public ImageIdentifier Identifier { get; private set; }
        public IStreamingManifest Manifest { get; private set; }
        public IMacroExpander MacroExpander { get; private set; }
        public HardLinkVolumeMap HardLinkMap { get; private set; }
        public MachineInventory Inventory { get; private set; }
        public Dictionary<string, HashSet<string>> DllProductIdsMap { get; private set; }
        public ICertificateStore CertificateBundleMap { get; private set; }
    }
}
