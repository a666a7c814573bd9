/*
 * Chooses which volumes' dedup indices to search and mounts at most a configured count of them, 3
 * by default. The search list is walked circularly for up to two passes. Until a first index is
 * mounted, ids below the current volume's are skipped on the first pass, so those volumes come
 * last.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Server.Server.Upload
{
    public static class CrossVolumeDedupChooser
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CrossVolumeDedupChooser));

        public static IList<IDedupIndex> GetDedupIndicesToSearch(
            Volume currentVolume,
            IList<Volume> searchVolumes, 
            IVolumeMounter volumeMounter)
        {
            var totalVolumeCount = ConfigEnvironment.GetConfigNumericInt("volumeLimitForCrossVolumeDedup", 3);
            IDictionary<int, IDedupIndex> result = new Dictionary<int, IDedupIndex>(totalVolumeCount);
            var foundVolumes = 0;

            // An empty list gives no iterations, so the modulo below never divides by zero.
            var maxIterations = searchVolumes.Count * 2; // on the first pass, volumes with an id lower than current.Id are skipped
            for (var iteration = 0; iteration < maxIterations && foundVolumes < totalVolumeCount; iteration++)
            {
                var index = iteration % searchVolumes.Count;
                
                var volumeId = searchVolumes[index].Id;
                // Example: with ids [1,2,3,4] and current id 3, ids 1 and 2 are skipped, 3 and 4
                // mount, then iteration 4 wraps to id 1 as the third.
                if (foundVolumes == 0 && volumeId < currentVolume.Id && iteration < searchVolumes.Count)
                {
                    continue;
                }

                // Volumes already mounted are skipped. A null or failed mount stores nothing, so
                // the second pass retries it.
                if (result.ContainsKey(volumeId))
                {
                    continue;
                }
            
                try
                {   
                    var dedupIndex = volumeMounter.MountDedupIndex(searchVolumes[index]);
                    if (dedupIndex != null)
                    {
                        result[volumeId] = dedupIndex;
                        foundVolumes++;
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionUtils.IsExceptionFatal(ex))
                    {
                        throw;
                    }
                    logger.Debug("Failed choosing a volume.", ex);
                }
            }
            
            return result.Values.ToList();
        }
    }
}
