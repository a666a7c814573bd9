using System;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Cache areas of fusion.dll's CreateAssemblyEnum (fusion.h).
    /// </summary>
    [Flags]
    public enum ASM_CACHE_FLAGS : uint
    {
        ASM_CACHE_GAC = 0x2,
    }
}
