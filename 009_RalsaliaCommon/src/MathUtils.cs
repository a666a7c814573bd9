using System;
using System.Diagnostics;

namespace Ralsalia.Common
{
    /// <summary>
    /// A class containing utility methods for math calculations.
    /// </summary>
    [DebuggerStepThrough]
    public class MathUtils
    {
        /// <summary>
        /// Calculates a number of units based on a percentage out of a specific size of a set.
        /// </summary>
        /// <param name="someQuantity">The size of the full set.</param>
        /// <param name="percentage">The percentage of interest.</param>
        /// <returns>The amount of units that correspond to that percentage.</returns>
        public static long GetPercentageShare(long someQuantity, int percentage)
        {
            // Dividing first drops the remainder below 100. For example, 250 at 10% gives 2 * 10 =
            // 20, not 25, and any quantity under 100 gives 0.
            long percentageQ = someQuantity / 100L;
            return percentageQ * percentage;
        }

        /// <summary>
        /// Calculates a number of units based on a percentage out of a specific size of a set.
        /// </summary>
        /// <param name="someQuantity">The size of the full set.</param>
        /// <param name="percentage">The percentage of interest.</param>
        /// <returns>The amount of units that correspond to that percentage.</returns>
        public static int GetPercentageShare(int someQuantity, int percentage)
        {
            // Same truncation as the long overload: 99 at any percentage gives 0.
            int percentageQ = someQuantity / 100;
            return percentageQ * percentage;
        }

        /// <summary>
        /// Calculates a percentage based on x out of a bigger set (total).
        /// </summary>
        /// <param name="x">The size of the inner set.</param>
        /// <param name="total">The size of the bigger set.</param>
        /// <returns>The percentage in 0-100 form.</returns>
        public static long GetPercentage(long x, long total)
        {
            // An empty total counts as 100 percent.
            if (total == 0)
            {
                return 100;
            }

            // Truncates toward zero, so 1 of 3 gives 33. An x above long.MaxValue / 100 overflows
            // the product.
            return 100 * x / total;
        }

        /// <summary>
        /// Calculates the double's value after rounding it to the specified number
        /// of digits (for consistency).
        /// </summary>
        /// <param name="x">The doulbe to round.</param>
        /// <returns>The rounded value.</returns>
        public static double RoundTwoDigits(double x)
        {
            // Math.Round defaults to rounding half to even. So 0.125 becomes 12.5, then 12, giving
            // 0.12.
            return Math.Round(x * 100) / 100;
        }
        #region Helper methods for converting units.

        /// <summary>
        /// Calculates how many big units come out of the given small units.
        /// </summary>
        /// <param name="smallUnits">Units to convert.</param>
        /// <param name="smallUnitsInBigUnit">Number of small units in one big unit.</param>
        /// <returns>The number of big units.</returns>
        private static long ConvertFromSmallerUnits(long smallUnits, int smallUnitsInBigUnit)
        {
            // Adding half the divisor rounds to the nearest unit, with halves going up. For
            // example, 1536 bytes give (1536 + 512) / 1024 = 2, and 1535 give 1.
            return (smallUnits + (smallUnitsInBigUnit / 2)) / smallUnitsInBigUnit;
        }

        /// <summary>
        /// Calculates how many smaller units come out of the given big unit.
        /// </summary>
        /// <param name="bigUnits">Units to conver.</param>
        /// <param name="smallUnitsInBigUnit">Number of small units in one big unit.</param>
        /// <returns>The number of small units.</returns>
        private static long ConvertToSmallerUnits(long bigUnits, int smallUnitsInBigUnit)
        {
            // No overflow check is made; the product wraps for very large inputs.
            return bigUnits * smallUnitsInBigUnit;
        }

        /// <summary>
        /// Calculates how many big units come out of the given small units.
        /// This method does not round the result, thus returning a scientific number.
        /// </summary>
        /// <param name="smallUnits">Units to convert.</param>
        /// <param name="smallUnitsInBigUnit">Number of small units in one big unit.</param>
        /// <returns>The number of big units.</returns>
        private static double ConvertFromSmallerUnitsWithFraction(long smallUnits, int smallUnitsInBigUnit)
        {
            return (double)smallUnits / smallUnitsInBigUnit;
        }
        #endregion

        /// <summary>
        /// Null passes through as null, as in every nullable overload below.
        /// </summary>
        public static long? BytesToKBits(long? bytes)
        {
            if (!bytes.HasValue)
            {
                return null;
            }

            return BytesToKBits(bytes.Value);
        }

        public static long? KBitsToBytes(long? kilobit)
        {
            if (!kilobit.HasValue)
            {
                return null;
            }
            return KBitsToBytes(kilobit.Value);
        }

        public static long BytesToKBits(long bytes)
        {
            // Here 128 bytes make one kilobit (128 * 8 = 1024 bits). For example, 192 bytes give
            // (192 + 64) / 128 = 2.
            return ConvertFromSmallerUnits(bytes, 128);
        }

        public static long KBitsToBytes(long kilobit)
        {
            return ConvertToSmallerUnits(kilobit, 128);
        }

        public static long? BytesToKBytes(long? bytes)
        {
            if (!bytes.HasValue)
            {
                return null;
            }

            return BytesToKBytes(bytes.Value);
        }

        public static long? KBytesToBytes(long? kilobytes)
        {
            if (!kilobytes.HasValue)
            {
                return null;
            }
            return KBytesToBytes(kilobytes.Value);
        }

        public static long BytesToKBytes(long bytes)
        {
            return ConvertFromSmallerUnits(bytes, 1024);
        }

        public static long BytesToGBytes(long bytes)
        {
            // 1024^3 = 1073741824 still fits in an int, so the cast is exact.
            return ConvertFromSmallerUnits(bytes, (int)Math.Pow(1024, 3));
        }

        public static double BytesToMBytes(long bytes)
        {
            // Not rounded: 1572864 bytes give 1.5.
            return ConvertFromSmallerUnitsWithFraction(bytes, (int)Math.Pow(1024, 2));
        }

        public static long KBytesToBytes(long kilobytes)
        {
            return ConvertToSmallerUnits(kilobytes, 1024);
        }
    }
}
