using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// The CVDs of a collection, as the paging operations select them: the members of a static
    /// collection, or what a dynamic collection's filter matches, archived CVDs left out.
    /// </summary>
    public class CollectionStorageOperations : ICollectionStorageOperations
    {
        private const int PageSize = 1000;

        private readonly IPagingStorageOperations pagingStorageOperations;

        public CollectionStorageOperations(IPagingStorageOperations pagingStorageOperations)
        {
            this.pagingStorageOperations = pagingStorageOperations;
        }

        public int CountCollectionElements(ISession s, CollectionId collectionId)
        {
            return pagingStorageOperations.NextPvds(s, collectionId, new PageProperties(null, null, 1, 1)).TotalElements;
        }

        public IList<Pvd> GetCollectionCvds(ISession s, IList<CollectionId> collectionIds)
        {
            var cvds = new Dictionary<long, Pvd>();
            foreach (CollectionId collectionId in collectionIds)
            {
                foreach (Pvd cvd in GetCollectionCvds(s, collectionId))
                {
                    cvds[cvd.PvdId.Id] = cvd;
                }
            }
            return cvds.Values.ToList();
        }

        public IList<Pvd> GetCollectionCvds(ISession s, CollectionId collectionId)
        {
            var cvds = new List<Pvd>();
            for (int pageIndex = 1; ; pageIndex++)
            {
                IQueryPage<Pvd> page = pagingStorageOperations.NextPvds(s, collectionId, new PageProperties(null, null, pageIndex, PageSize));
                cvds.AddRange(page.Elements);
                if (!page.NextPageAvailable || page.Elements.Count == 0)
                {
                    return cvds;
                }
            }
        }
    }
}
