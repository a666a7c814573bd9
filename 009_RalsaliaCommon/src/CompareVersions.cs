/*
 * Classifies the change from version x to version y. Parse extracts each run of digits as a
 * number. Compare then finds the first part that differs, and that part's index decides major or
 * minor. A null on either side yields Equal.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common
{
    public class CompareVersions
    {
        public enum Result
        {
            MajorDowngrade, Downgrade, Equal, Upgrade, MajorUpgrade
        }

        public const int MAJOR_VERSION_CHANGE = 2; //a change in the first two parts of the version is a major change

        public static Result Compare(string x, string y)
        {
            if (x == null || y == null)
            {
                return Result.Equal;
            }

            var xParts = Parse(x);
            var yParts = Parse(y);
            var parts = Math.Min(xParts.Length, yParts.Length);

            for (int partNum = 0; partNum < parts; partNum++)
            {
                var xPart = xParts[partNum];
                var yPart = yParts[partNum];
                if (xPart != yPart)
                {
                    if (xPart > yPart)
                    {
                        // x is larger, so going to y is a downgrade. For example, 2.1.5 to 2.0.9
                        // differs at part 1 and is a MajorDowngrade; 2.1.5 to 2.1.4 is a
                        // Downgrade.
                        return DowngradeResult(partNum);
                    }
                    if (xPart < yPart)
                    {
                        return UpgradeResult(partNum);
                    }
                }
            }

            if (xParts.Length == yParts.Length) //equals
            {
                return Result.Equal;
            }
            else if (xParts.Length > yParts.Length) //downgrade
            {
                // When the shared parts match, the longer string counts as higher even if its
                // extra parts are zero. For example, "1.2" to "1.2.0" is UpgradeResult(2), which
                // is Upgrade.
                return DowngradeResult(yParts.Length);
            }
            else //upgrade
            {
                return UpgradeResult(xParts.Length);
            }
        }

        private static Result DowngradeResult(int part)
        {
            return ((part < MAJOR_VERSION_CHANGE) ? Result.MajorDowngrade : Result.Downgrade);
        }

        private static Result UpgradeResult(int part)
        {
            return ((part < MAJOR_VERSION_CHANGE) ? Result.MajorUpgrade : Result.Upgrade);
        }

        /// <summary>
        /// Any non-digit separates numbers, and runs of separators are skipped, so "v1..2-b3" gives
        /// [1,2,3]. A string without digits gives an empty array, and a digit run too large for
        /// long makes long.Parse throw.
        /// </summary>
        private static long[] Parse(string versionString)
        {
            var array = new List<long>();
            var number = "";
            for (int i = 0; i < versionString.Length; i++)
            {
                if (Char.IsDigit(versionString, i))
                {
                    number += versionString[i];
                }
                else if (number != "")
                {
                    array.Add(long.Parse(number));
                    number = "";
                }
            }
            if (number != "")
            {
                array.Add(long.Parse(number));
            }
            return array.ToArray();
        }
    }
}
