/*
 * Returns values from one shared generator, from min inclusive up to max exclusive.
 */
using System;

namespace Ralsalia.Common.Randomness
{
    public static class RandomUtils
    {
        private static readonly Random random = new Random(DateTime.Now.Millisecond);

        public static int GetSleepTime(int min, int max)
        {
            return random.Next(min, max);
        }
    }
}
