namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// File priorities a streaming conductor gives, on the same 0/1 scale as the others.
    /// </summary>
    public enum StreamingPriorityEnum : uint
    {
        LOW = 0,
        MEDIUM = 1
    }
}
