/*
 * Groups entries into batches keyed by a base image and a set of app layers, where each batch maps
 * PvdId to DomainInfo. GetBatch creates an empty batch the first time a key is requested and
 * returns that same stored dictionary afterwards, so callers fill batches by adding to what it
 * returns.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.MassWin7Migration
{
    public class BatchHandler
    {
        /// <summary>
        /// Whether two requests share a batch depends on how BaseAndAppIdentifiers defines equality
        /// and hashing for its image and app-layer set.
        /// </summary>
        Dictionary<Ralsalia.Server.Tools.MassOperation.BaseAndAppIdentifiers, Dictionary<PvdId, DomainInfo>> batches =
            new Dictionary<Ralsalia.Server.Tools.MassOperation.BaseAndAppIdentifiers, Dictionary<PvdId, DomainInfo>>();

        public Dictionary<PvdId, DomainInfo> GetBatch(ImageIdentifier biIdentifier, HashSet<ImageIdentifier> appLayers)
        {
            Ralsalia.Server.Tools.MassOperation.BaseAndAppIdentifiers baseAndAppIdentifiers =
                new Ralsalia.Server.Tools.MassOperation.BaseAndAppIdentifiers() { appIds = appLayers, biIdl = biIdentifier };
            return GetBatch(baseAndAppIdentifiers);
        }

        public IEnumerable<Ralsalia.Server.Tools.MassOperation.BaseAndAppIdentifiers> GetBaseAndAppIdentifiers()
        {
            return batches.Keys;
        }

        /// <summary>
        /// Get-or-create: the returned dictionary is the stored instance, so changes made to it
        /// persist.
        /// </summary>
        public Dictionary<PvdId, DomainInfo> GetBatch(Ralsalia.Server.Tools.MassOperation.BaseAndAppIdentifiers baseAndAppIdentifier)
        {
            if (batches.ContainsKey(baseAndAppIdentifier))
            {
                return batches[baseAndAppIdentifier];
            }
            batches[baseAndAppIdentifier] = new Dictionary<PvdId, DomainInfo>();  
            return batches[baseAndAppIdentifier];
        }

        /// <summary>
        /// Counts distinct keys, including batches that were created but are still empty.
        /// </summary>
        public int GetBatchCount()
        {
            return batches.Count;
        }
    }
}
