/*
 * Hands out Random instances seeded from one shared generator. Create draws each new seed under a
 * lock on that generator, so concurrent callers cannot corrupt its state. CreateFixedSeedRandom
 * picks from 1024 seeds drawn once at type initialization, so the same index gives the same
 * sequence within a process, but a different one on the next run.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.Randomness
{
    public static class RandomFactory
    {
        private const int FixedSeedsCount = 1024;
        private static readonly Random globalRandom;
        private static readonly IList<int> fixedSeeds;

        static RandomFactory()
        {
            globalRandom = new Random();
            fixedSeeds = new List<int>(FixedSeedsCount);
            for (int i = 0; i < FixedSeedsCount; i++)
            {
                fixedSeeds.Add(globalRandom.Next());
            }
        }

        public static Random Create()
        {
            lock (globalRandom)
            {
                return new Random(globalRandom.Next());
            }
        }

        public static Random CreateFixedSeedRandom(int index)
        {
            // The index wraps modulo 1024, so 1030 uses seed 6; a negative index leaves a negative
            // remainder, and the list indexer throws ArgumentOutOfRangeException.
            return new Random(fixedSeeds[index % fixedSeeds.Count]);
        }
    }
}
