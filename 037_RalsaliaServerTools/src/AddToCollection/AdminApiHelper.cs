/*
 * Answers name lookups for collections and CVDs from lists fetched once from the admin API and
 * cached for the helper's lifetime. The first GetCollection call pages through all collections
 * into a name-keyed dictionary, and the first GetCvdIds call pages through every non-archived CVD.
 * Later calls reuse these caches, so objects created on the server afterwards are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Tools.AddToCollection {
  public class AdminApiHelper {
    private readonly IAdminApi adminApi;
    private Dictionary<string, CollectionInfo> collectionNameToInfoMap;
    private List<ManagementCvdInfo> cvdList;

    public AdminApiHelper(IAdminApi adminApi) {
      this.adminApi = adminApi;
    }

    /// <summary>
    /// Pages of 200 are requested while PageIndex stays within the PageCount the server last
    /// reported; Dictionary.Add throws if two collections share a name.
    /// </summary>
    private void GetAllCollections() {
      collectionNameToInfoMap = new Dictionary<string, CollectionInfo>();
      var pageProps = new PageProperties {PageSize = 200};

      QueryPage<CollectionInfo> data;
      do {
        data = adminApi.NextCollections(pageProps);
        foreach (var collection in data.Elements) {
          collectionNameToInfoMap.Add(collection.Name, collection);
        }
        pageProps.PageIndex ++;
      } while (pageProps.PageIndex <= data.PageCount);

    }

    private void GetAllCvds() {
      cvdList = new List<ManagementCvdInfo>();
      var pageProps = new PageProperties {PageSize = 200};
      AddArchiveFilter(pageProps, false);
      QueryPage<ManagementCvdInfo> data;
      do {
        data = adminApi.NextPvds(pageProps);
        foreach (var cvd in data.Elements) {
          cvdList.Add(cvd);
        }
        pageProps.PageIndex ++;
      } while (pageProps.PageIndex <= data.PageCount);
    }

    /// <summary>
    /// Any existing filter is nested inside a new AND root before an archive-date condition is
    /// added: Eq null keeps unarchived CVDs, and Neq null keeps archived ones.
    /// </summary>
    private PageProperties AddArchiveFilter(PageProperties pageProperties, bool archivedOnly) {
      var fand = FilterExpressions.And();

      // Add extra filters (if any exist)
      if (pageProperties.Filter != null) {
        fand.FilterExpressions.Add(pageProperties.Filter);
      }

      // set the root filter
      pageProperties.Filter = fand;

      pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE, archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq, null));
      return pageProperties;
    }

    public CollectionId GetCollection(string collectionName) {
      if (collectionNameToInfoMap == null) {
        GetAllCollections();
      }

      if (!collectionNameToInfoMap.ContainsKey(collectionName)) {
        return null;
      }

      return collectionNameToInfoMap[collectionName].CollectionId;
    }

    public PvdId[] GetCvdIds(string cvdName) {
      // The name is trimmed here, but the match below is exact and case-sensitive, so 'PC-01' does
      // not find 'pc-01'.
      cvdName = cvdName.Trim();
      if (cvdList == null) {
        GetAllCvds();
      }

      PvdId [] cvdIds =  cvdList.Where(cvd => cvd.Name.Equals(cvdName)).Select(cvdInfo => cvdInfo.PvdId).ToArray();
      return cvdIds;
      
    }
  }
}
