namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// Gives hash table sizes: a prime spreads keys evenly whatever their hash pattern.
    /// </summary>
    public static class PrimeHelper
    {
        /// <summary>
        /// The smallest prime at or above min (2 for anything smaller).
        /// </summary>
        public static int GetPrime(int min)
        {
            for (int candidate = min < 2 ? 2 : min; ; candidate++)
            {
                if (IsPrime(candidate))
                {
                    return candidate;
                }
            }
        }

        private static bool IsPrime(int value)
        {
            for (long divisor = 2; divisor * divisor <= value; divisor++)
            {
                if (value % divisor == 0)
                {
                    return false;
                }
            }
            return value >= 2;
        }
    }
}
