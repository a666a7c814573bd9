using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// Builds the layer's manifest and hard link store from the svroot; both are set by Translate.
    /// </summary>
    public interface IAppStackHardLinkAndManifest
    {
        void Translate(ISieve sieve);
        HardLinkStore LayerHardLinkStore { get; }
        IStreamingManifest LayerManifest { get; }
    }
}
