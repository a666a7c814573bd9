namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// CreateFile access, share, disposition and flag values (the Windows SDK's) that offline
    /// delivery opens files with.
    /// </summary>
    public static class IoCtlTypes
    {
        public const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
        public const uint FILE_SHARE_READ = 0x00000001;
        public const uint FILE_SHARE_WRITE = 0x00000002;
        public const uint FILE_SHARE_DELETE = 0x00000004;
        public const uint OPEN_EXISTING = 3;
        public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const uint FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
    }
}
