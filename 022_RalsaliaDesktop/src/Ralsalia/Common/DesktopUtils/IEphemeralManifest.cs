/*
 * Exposes a streaming manifest writer alongside a streaming manifest reader.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.DesktopUtils
{
    public interface IEphemeralManifest
    {
        IStreamingWriteManifest Writer { get; }

        IStreamingManifest Reader { get; }
    }
}
