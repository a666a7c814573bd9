namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Native status codes that native helpers report as their last error.
    /// </summary>
    public static class NTStatus
    {
        public const uint STATUS_OBJECT_NAME_COLLISION = 0xC0000035;
    }
}
