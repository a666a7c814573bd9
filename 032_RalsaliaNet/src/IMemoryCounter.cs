namespace Ralsalia.Net
{
    /// <summary>
    /// Grants or refuses memory reservations. Every granted RequestAlloc is matched by a Free of
    /// the same amount.
    /// </summary>
    public interface IMemoryCounter
    {
        bool RequestAlloc(long count);

        void Free(long count);
    }
}
