/*
 * Mirrors the fusion install reference record in sequential, Unicode layout: size, flags, scheme
 * GUID, identifier and non-canonical data.
 */
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Shims
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class FUSION_INSTALL_REFERENCE
    {
        public uint cbSize;
        public uint dwFlags;
        public System.Guid guidScheme;
        public string szIdentifier;
        public string szNonCannonicalData;
    }
}
