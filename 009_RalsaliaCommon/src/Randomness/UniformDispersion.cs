/*
 * Draws integers uniformly from a up to b exclusive, using one generator shared by all instances.
 */
using System;

namespace Ralsalia.Common.Randomness
{
    public class UniformDispersion
    {
        private static readonly Random rng = new Random();

        private readonly int a;
        private readonly int b;

        /// <summary>
        /// Expectation 10 gives a = 4 and b = 16, so values run from 4 to 15 with a mean of 9.5.
        /// </summary>
        public UniformDispersion(int expectation)
            : this((expectation - 1) / 2, expectation * 3 / 2 + 1)
        {
        }

        public UniformDispersion(int a, int b)
        {
            this.a = a;
            this.b = b;
        }

        public int Next()
        {
            // Needs b >= a, or Random.Next throws; when a equals b it always returns a.
            return a + rng.Next(b - a);
        }
    }
}
