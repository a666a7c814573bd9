namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Lists Windows versions in a short-backed enum; Other is 0 and each next member counts up by
    /// one, so Win2012R2 is 16.
    /// </summary>
    public enum OSVersion : short
    {
        Other = 0,
        Win7,
        Win7x64,
        XP,
        Vista,
        Vistax64,
        Win8_0,
        Win8_0x64,
        XpEmbedded,
        Win8_1,
        Win8_1x64,
        Win7Embedded,
        Win7EmbeddedX64,
        WinPe,
        Win10,
        Win10x64,
        Win2012R2
    }
}
