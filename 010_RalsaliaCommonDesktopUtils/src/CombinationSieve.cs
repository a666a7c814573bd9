namespace Ralsalia.Common.DesktopUtils
{
    using System;

    /// <summary>
    /// Combines sieves so an entry is in the whole if any one sieve contains it: it counts as
    /// outside only when every sieve says it is outside. The counterpart of IntersectCombinationSieve.
    /// </summary>
    public class CombinationSieve : ISieve
    {
        private readonly ISieve[] sieves;

        public static ISieve CombineSieves(ISieve[] sieves)
        {
            return new CombinationSieve(sieves);
        }

        public CombinationSieve(ISieve[] sieves)
        {
            this.sieves = sieves;
        }

        public bool IsFileNotInSieve(string path, string baseName)
        {
            foreach (var sieve in sieves)
            {
                if (!sieve.IsFileNotInSieve(path, baseName))
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsDirectoryNotInSieve(string path)
        {
            foreach (var sieve in sieves)
            {
                if (!sieve.IsDirectoryNotInSieve(path))
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsFileInExcludeList(string path, string baseName)
        {
            // As in ComplementarySieve, a combination has no single exclude list.
            throw new NotImplementedException("CombinationSieve.IsFileInExcludeList should not be called");
        }
    }
}
