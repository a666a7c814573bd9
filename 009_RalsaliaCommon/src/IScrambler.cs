/*
 * Declares paired Scramble and Descramble operations, each for strings and for byte arrays.
 */
using System.Security.Cryptography;

namespace Ralsalia.Common
{
    public interface IScrambler
    {
        string Scramble(string data);
        string Descramble(string data);

        byte[] Scramble(byte[] data);
        byte[] Descramble(byte[] data);
    }
}
