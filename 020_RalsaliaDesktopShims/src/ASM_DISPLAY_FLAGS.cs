using System;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Parts of an assembly display name (fusion.h).
    /// </summary>
    [Flags]
    public enum ASM_DISPLAY_FLAGS : uint
    {
        ASM_DISPLAYF_VERSION = 0x1,
        ASM_DISPLAYF_CULTURE = 0x2,
        ASM_DISPLAYF_PUBLIC_KEY_TOKEN = 0x4,
        ASM_DISPLAYF_PROCESSORARCHITECTURE = 0x20,
    }
}
