/*
 * Gives the collection paging model each row's CollectionId, so it can track rows by that key.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    internal class CollectionIdentityExtractor : IIdentityExtractor<CollectionInfo, CollectionId>
    {
        #region IIdentityExtractor<CollectionInfo,CollectionId> Members

        public CollectionId ExtractIdentity(CollectionInfo element)
        {
            return element.CollectionId;
        }

        #endregion
    }
}
