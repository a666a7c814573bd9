namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Registry value type codes that NativeRegistryValue stores in its type field (winnt.h values).
    /// </summary>
    public class Constants
    {
        public const uint REG_SZ = 1;
        public const uint REG_EXPAND_SZ = 2;
        public const uint REG_BINARY = 3;
        public const uint REG_DWORD = 4;
        public const uint REG_MULTI_SZ = 7;
    }
}
