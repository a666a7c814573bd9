/*
 * Expands CVD collections into their member CVD ids and merges them with directly chosen CVD ids
 * into one list without repeats.
 */
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Helper;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.Helper
{
    public class CollectionHelper : ICollectionHelper
    {
        private readonly IManagementApi api;

        public CollectionHelper(IManagementApi api)
        {
            this.api = api;
        }

        public IList<PvdId> GetCombinedCvds(IEnumerable<PvdId> cvdIds, IEnumerable<CollectionId> collectionIds)
        {
            var resultCvdIds = new List<PvdId>();
            foreach (var collectionId in collectionIds)
            {
                int currentPage = 1;
                // Pages are fetched starting at 1 until the current page reaches the reported
                // PageCount. A PageCount of 0 or 1 still fetches page 1 once.
                while (true)
                {
                    var collectionQueryPage = api.NextCollectionCvdIds(collectionId, ValidationFetcher.CreatePageProperties(currentPage));
                    var collectionPage = new List<PvdId>(collectionQueryPage.Elements);
                    var newCvds = collectionPage.Except(resultCvdIds).ToList();
                    resultCvdIds.AddRange(newCvds);
                    if (currentPage >= collectionQueryPage.PageCount)
                        break;
                    currentPage++;
                }
            }
            resultCvdIds.AddRange(cvdIds);
            // Example: collection pages [1,2] and [3] with cvdIds [2,5] give [1,2,3,2,5], and
            // Distinct reduces that to four ids. The explicit ids skip the per-page filter, so
            // Distinct is what removes their repeats.
            return resultCvdIds.Distinct().ToList();
        }
    }
}
