/*
 * Read-only bundle describing one image, exposed only through getters; the DLL map pairs each key
 * string with a set of product id strings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Tee
{
    public interface IImageIngredients
    {
        ImageIdentifier Identifier { get; }
        IStreamingManifest Manifest { get; }
        IMacroExpander MacroExpander { get; }
        HardLinkVolumeMap HardLinkMap { get; }
        MachineInventory Inventory { get; }

        Dictionary<string, HashSet<string>> DllProductIdsMap { get; }
        ICertificateStore CertificateBundleMap { get; }
    }
}
