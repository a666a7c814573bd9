/*
 * Wraps one System.Random per instance to supply integers, 16-byte random signatures and Bernoulli
 * trials; NextIntBetween builds on NextInt(int).
 */
using System;

using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Randomness
{
    public class RandomGenerator : IRandomGenerator
    {
        private readonly Random random;

        public RandomGenerator()
        {
            random = new Random();
        }

        /// <inheritdoc />
        public int NextInt()
        {
            return random.Next();
        }

        /// <inheritdoc />
        public int NextInt(int limit)
        {
            // The limit is exclusive and must not be negative, or Random.Next throws
            // ArgumentOutOfRangeException.
            return random.Next(limit);
        }

        /// <inheritdoc />
        public Signature NextSignature()
        {
            byte[] bytes = new byte[16];
            random.NextBytes(bytes);
            return new Signature(bytes);
        }

        /// <inheritdoc />
        public bool BernoulliResult(float probability)
        {
            if (probability <= 0)
            {
                return false;
            }

            if (probability >= 1)
            {
                return true;
            }

            // NextDouble lies in [0, 1), so probability 0.3 yields true for draws below 0.3, about
            // 30 percent of calls.
            return probability > random.NextDouble();
        }

        /// <inheritdoc />
        public int NextIntBetween(int min, int max)
        {
            // Max is exclusive: min 5 and max 10 give 5 + Next(5), a value from 5 to 9. A max
            // below min makes the limit negative and throws.
            return min + NextInt(max - min);
        }
    }

}
