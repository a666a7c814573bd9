/*
 * Outcome of creating a copy: not found, copied, or a virtual pointer.
 */
namespace Ralsalia.Common.Dedup
{
    public enum CreationResult
    {
        NotFound,
        Copied,
        VirtualPointer
    }
}
