/*
 * Injects random failures into I/O. The constructor spreads each weighted exception over a run of
 * integer points. TryExecuteIoOperation first rolls against a configurable threshold within a
 * 10000-point window. On a hit, it rolls again over the weight points to pick which stored
 * exception instance to throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Randomness;

namespace Ralsalia.Server.Common.Volumes.ThrowingFileSystem
{
    public class RandomIoThrower : IIoThrower
    {
        public const int PossibilityForExceptionWindowsSize = 10000;
        public const double DefaultThrowingThreshold = 0.01;

        public class WeightedException
        {
            public int weight;
            public Exception exception;
        }

        private readonly IRandomGenerator generator;
        private readonly int totalPossibilityPoints;

        private readonly IDictionary<int, Exception> exceptionMap = new Dictionary<int, Exception>();
        private readonly IDictionary<int, int> translationMap = new Dictionary<int, int>();

        public RandomIoThrower(IRandomGenerator generator, IList<WeightedException> exceptions)
        {
            this.generator = generator;

            int currentPossibilityPoint = 0;

            // Each exception gets a run of points equal to its weight, each point mapped to that
            // exception's index in exceptionMap. For example, weights 3 and 2 give points 0–2 → 0
            // and 3–4 → 1, with a total of 5. A zero weight still stores the exception but gives
            // it no point, so it can never be chosen.
            foreach (var weightedException in exceptions)
            {
                for (int i = 0; i < weightedException.weight; ++i)
                {
                    translationMap.Add(currentPossibilityPoint + i, exceptionMap.Count);
                }
                currentPossibilityPoint += weightedException.weight;
                exceptionMap.Add(exceptionMap.Count, weightedException.exception);
            }

            totalPossibilityPoints = currentPossibilityPoint;
        }

        public void TryExecuteIoOperation()
        {
            int possibilityPointForExceptionThrowing = generator.NextInt(PossibilityForExceptionWindowsSize);

            double throwingThreshold = ConfigEnvironment.GetConfigNumericDouble("throwingFileSystemThrowingThreshold", DefaultThrowingThreshold);

            // With the default threshold of 0.01 the bound is 10000 × 0.01 = 100, so only draws
            // below 100 reach the throw. The threshold is read from config on every call rather
            // than held in a field.
            if (possibilityPointForExceptionThrowing < (PossibilityForExceptionWindowsSize * throwingThreshold))
            {
                //throw exception.
                int exceptionIndex = generator.NextInt(totalPossibilityPoints);
                throw exceptionMap[translationMap[exceptionIndex]];
            }
        }
    }
}
