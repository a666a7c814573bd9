/*
 * Declares queries that run in a caller-supplied NHibernate ISession: counting a collection's
 * elements, and fetching Pvd lists for one or several collection ids.
 */
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database {
    public interface ICollectionStorageOperations {
        int CountCollectionElements(ISession s, CollectionId collectionId);

        IList<Pvd> GetCollectionCvds(ISession s, IList<CollectionId> collectionIds);

        IList<Pvd> GetCollectionCvds(ISession s, CollectionId collectionId);
    }
}
