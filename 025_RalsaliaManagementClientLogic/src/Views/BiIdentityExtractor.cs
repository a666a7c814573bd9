/*
 * Uses a BaseImageInfo's integer Id as its identity for IIdentityExtractor consumers.
 */
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    class BiIdentityExtractor : IIdentityExtractor<BaseImageInfo, int>
    {
        #region IIdentityExtractor<BaseImageInfo,int> Members

        public int ExtractIdentity(BaseImageInfo element)
        {
            // A null element throws NullReferenceException.
            return element.Id;
        }

        #endregion
    }
}
