/*
 * Returns a single PvdId list built from CVD ids and collection ids that are passed as separate
 * sequences.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Helper
{
    public interface ICollectionHelper
    {
        IList<PvdId> GetCombinedCvds(IEnumerable<PvdId> cvdIds, IEnumerable<CollectionId> collectionIds);
    }
}
