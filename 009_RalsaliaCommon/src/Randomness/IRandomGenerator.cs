/*
 * Declares a random source for ints, bounded ints, ranges, Signature values and true/false results
 * with a given probability.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Randomness
{
    public interface IRandomGenerator
    {
        int NextInt();

        int NextInt(int limit);

        Signature NextSignature();

        bool BernoulliResult(float probability);

        int NextIntBetween(int min, int max);
    }
}
