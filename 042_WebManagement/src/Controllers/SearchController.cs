/*
 * Forwards a user and CVD quick search to the service, passing the query text and both result caps
 * unchanged.
 */
using System.Collections.Generic;
using Web.Management.Core.Search;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using System.Web.Http;

namespace Web.Management.Controllers
{
    public class SearchController : BaseApiController
    {
        public IList<UserCvdQuickSearchInfo> SearchUserCvds(QuickSearchUserCvdQuery query)
        {
            return webEnvObj.CreateProxy().HandleUserCvdQuickSearch(query.queryStr, query.maxNumOfUsers, query.maxNumOfCvdsPerUser);
        }
    }
}
