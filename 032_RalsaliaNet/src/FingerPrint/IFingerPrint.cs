/*
 * Rolling fingerprint fed one byte per Roll call and tested against a breakpoint using nbits.
 */
namespace Ralsalia.Net.FingerPrint
{
    /// <summary>
    /// http://en.wikipedia.org/wiki/Rolling_hash
    /// </summary>
    public interface IFingerPrint
    {
        void Roll(byte nextByte);

        bool MatchesBreakpoint(long breakpoint, int nbits);
    }
}
