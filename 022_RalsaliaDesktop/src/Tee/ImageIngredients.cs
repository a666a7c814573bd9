using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Tee
{
    /// <summary>
    /// The plain holder of one image's ingredients. Any part may be null: restore ingredients, for
    /// instance, may carry only the certificate map, and a report's molding only the manifest and
    /// macros.
    /// </summary>
    public class ImageIngredients : IImageIngredients
    {
        public ImageIngredients()
        {
        }

        public ImageIngredients(ImageIdentifier identifier, IStreamingManifest manifest, IMacroExpander macroExpander,
            HardLinkVolumeMap hardLinkMap = null, MachineInventory inventory = null, Dictionary<string, HashSet<string>> dllProductIdsMap = null,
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
