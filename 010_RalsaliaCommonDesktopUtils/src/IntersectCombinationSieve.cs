#region

using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Combines sieves so an entry counts as outside the whole only if any one sieve says it is
    /// outside, so an entry is in the result only if every sieve contains it.
    /// </summary>
    public class IntersectCombinationSieve : ISieve
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (IntersectCombinationSieve));
        private readonly ISieve[] sieves;

        public static ISieve IntersectSieves(ISieve[] sieves)
        {
            return new IntersectCombinationSieve(sieves);
        }


        public IntersectCombinationSieve(ISieve[] sieves)
        {
            this.sieves = sieves;
        }

        /// <summary>
        ///     This method is used to find if a file is not in the sieve, so it will return true
        ///     in the opposite scenario. Choose this if you are interested in false matches.
        /// </summary>
        /// <param name="path">The full path to the file - used in the reason string.</param>
        /// <param name="baseName">The file name - used for the actual match.</param>
        /// <returns>
        ///     Return true if the file/folder name is not found in the sieve, false if found in
        ///     in our sieve.
        /// </returns>
        public bool IsFileNotInSieve(string path, string baseName)
        {
            var fileNotInSieve = false;

            // Stops at the first sieve reporting the entry outside; later sieves are not
            // consulted. With an empty array the entry is always treated as in the sieve.
            foreach (var fileSieve in sieves)
            {
                if (fileSieve.IsFileNotInSieve(path, baseName))
                {
                    fileNotInSieve = true;
                    break;
                }
            }
            return fileNotInSieve;
        }


        /// <summary>
        /// This method is used to find if a folder is not in the sieve, so it will return true
        ///     in the opposite scenario. Choose this if you are interested in false matches.
        /// </summary>
        /// <param name="path"> The full path to the folder</param>
        /// <returns> Return true if the folder name is not found in the sieve, false if found in our sieve</returns>
        public bool IsDirectoryNotInSieve(string path)
        {

            var retVal = false;

            // Same short-circuit rule as for files.
            foreach (var dirSieve in sieves)
            {
                if (dirSieve.IsDirectoryNotInSieve(path))
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        public bool IsFileInExcludeList(string path, string baseName)
        {
            // As in ComplementarySieve, an intersection has no single exclude list.
            throw new NotImplementedException("IntersectCombinationSieve.IsFileInExcludeList should not be called");
        }
    }
}
