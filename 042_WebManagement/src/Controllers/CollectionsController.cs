/*
 * An ASP.NET MVC API controller that lets a management UI list, create, edit, validate and act on
 * collections of CVDs by turning each request into calls on an IWebProxy from
 * webEnvObj.CreateProxy(). Requests that carry item ids have each id cast to an int and wrapped in
 * a CollectionId; CVD ids stay long and become PvdId. Grid listings go through GetPageProperties
 * and the private getCollections helpers. Methods that need every CVD in a collection page through
 * NextCollectionCvds with CreatePageProperties, 200 rows per page, until the last page. The only
 * shared state is the static staticCollectionsFilterData, which RetrieveStaticCollections merges
 * into the caller's grid filter.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common;
using Web.Management.Core.Localization;
using Web.Management.Core.Search;


using Web.Management.Core.Utils;
#endregion

namespace Web.Management.Controllers
{
        /// <summary>
        /// Request handling comes from BaseApiController, which also supplies logger, webEnvObj and
        /// GetPageProperties. Most actions create a fresh proxy per call, and none keep state
        /// between requests.
        /// </summary>
        public class CollectionsController : BaseApiController
        {
                #region Security

                /// <summary>
                /// Returns one page of collections in the order and filter that GetPageProperties
                /// derives from the grid parameters.
                /// </summary>
                [HttpPost]
                public QueryPage<CollectionInfo> RetrieveCollections(GridParams gridParams)
                {
                        return getCollections(gridParams);
                }

                /// <summary>
                ///     Get the collections with total count of devices
                /// </summary>
                /// <param name="gridParams"></param>
                /// <returns></returns>
                public QueryPage<CollectionInfo> RetrieveCollectionsWithCount(GridParams gridParams)
                {
                        // Uses the proxy's GetCollectionsWithCount call rather than
                        // GetCollections, so each row comes back with its device count.
                        return getCollectionsWithCount(gridParams);
                }

                /// <summary>
                ///     Get a collection of a type 'Static' with total count of devices
                /// </summary>
                /// <param name="gridParams"></param>
                /// <returns></returns>
                public QueryPage<CollectionInfo> RetrieveStaticCollections(GridParams gridParams)
                {
                        // The grid's own filter is kept, but the request object is changed in
                        // place, so later reads of gridParams.FilterData see the combined filter.
                        var filterData = gridParams.FilterData;

                        // Both filters sit under a single And node, so a row must match the user's
                        // filter and the static-collection condition. For example, a name filter F
                        // becomes And(staticCollectionsFilterData, F).
                        if (filterData != null)
                        {
                                // In case of a filter data, combining 2 filter data; that is the specified filter data and the filter data to make sure collections are static.
                                var combinedFilterData = new FilterData
                                {
                                        Field = NewFilterExpressionBuilder.And,
                                        Children = new[] { staticCollectionsFilterData, filterData }
                                };
                                gridParams.FilterData = combinedFilterData;
                        }
                        else
                        {
                                // With no user filter the shared static instance is attached
                                // directly. Because every request then holds the same object, it
                                // must not be mutated.
                                gridParams.FilterData = staticCollectionsFilterData;
                        }

                        return getCollections(gridParams);
                }

                #endregion

                #region Dialogs

                /// <summary>
                /// Reports the single OsVersion shared by every CVD in all the requested
                /// collections, or -1 when they differ or when no CVD is found.
                /// </summary>
                [HttpPost]
                public int RetrieveCommonOsVersion(ItemIdsRequest request)
                {
                        logger.DebugFormat("RetrieveCommonOsVersion. Total: {0} collections.", request.ItemIds.Count());

                        // Each long id is cast to int for CollectionId, so ids must fit in an int.
                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        IWebProxy webProxy = webEnvObj.CreateProxy();

                        // -1 means no version has been seen yet. It is also the result when the
                        // collections hold no CVDs.
                        int commonOsVersion = -1;
                        foreach (var collectionId in collectionIds)
                        {
                                // Pages are 1-based, and each collection starts again from the
                                // first page.
                                int pageIndex = 1;
                                while (true)
                                {
                                        QueryPage<ManagementCvdInfo> queryPage = webProxy.NextCollectionCvds(collectionId, CreatePageProperties(pageIndex));
                                        IList<ManagementCvdInfo> cvdInfos = queryPage.Elements;

                                        foreach (var cvdInfo in cvdInfos)
                                        {
                                                // The first CVD found sets the reference version,
                                                // and every later CVD is compared against it.
                                                if (commonOsVersion == -1)
                                                {
                                                        commonOsVersion = cvdInfo.OsVersion;
                                                        continue;
                                                }

                                                // At the first mismatch the method returns at once
                                                // and reads no further pages. For example, versions
                                                // 10, 10, 11 give -1 after the third CVD.
                                                if (commonOsVersion != cvdInfo.OsVersion)
                                                {
                                                        return -1;
                                                }
                                        }
                                        // The loop stops once the current page is the last one. A
                                        // PageCount of 0 or 1 also stops after the first request,
                                        // so a collection with 450 CVDs takes pages 1, 2 and 3.
                                        if (pageIndex >= queryPage.PageCount)
                                        {
                                                break;
                                        }

                                        pageIndex++;
                                }
                        }

                        return commonOsVersion;
                }

                /// <summary>
                /// Returns one grid page of CVDs for the single collection in gridParams.ItemId,
                /// with paging, sort and filter taken from the grid.
                /// </summary>
                [HttpPost]
                public QueryPage<ManagementCvdInfo> NextCollectionCvds(GridParams gridParams)
                {
                        PageProperties pageProperties = GetPageProperties(gridParams);
                        CollectionId collectionId = new CollectionId(gridParams.ItemId);

                        logger.DebugFormat("NextCollectionCvds. Collection ID: {0}  Page properties: {1}", collectionId,
                                pageProperties);

                        return webEnvObj.CreateProxy().NextCollectionCvds(collectionId, pageProperties);
                }

                /// <summary>
                /// Removes the collections one proxy call at a time, in request order. If a call
                /// throws, the collections before it are already removed and the ones after it are
                /// not tried.
                /// </summary>
                [HttpPost]
                public void RemoveCollections(ItemIdsRequest request)
                {
                        logger.DebugFormat("DeleteCollections. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        IWebProxy webProxy = webEnvObj.CreateProxy();

                        foreach (var collectionId in collectionIds)
                        {
                                webProxy.RemoveCollection(collectionId);
                        }
                }

                /// <summary>
                /// Sends all ids to the proxy's WakeUpCollection in one batch call.
                /// </summary>
                [HttpPost]
                public void SyncCollections(ItemIdsRequest request)
                {
                        logger.DebugFormat("SyncCollections. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        webEnvObj.CreateProxy().WakeUpCollection(collectionIds);
                }

                /// <summary>
                /// Suspend and ResumeCollections share AllowCollectionNetworkOperations; here the
                /// flag is false.
                /// </summary>
                [HttpPost]
                public void SuspendCollections(ItemIdsRequest request)
                {
                        logger.DebugFormat("SuspendCollections. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        webEnvObj.CreateProxy().AllowCollectionNetworkOperations(collectionIds, false);
                }

                /// <summary>
                /// The same proxy call as SuspendCollections, with the flag set to true.
                /// </summary>
                [HttpPost]
                public void ResumeCollections(ItemIdsRequest request)
                {
                        logger.DebugFormat("ResumeCollections. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        webEnvObj.CreateProxy().AllowCollectionNetworkOperations(collectionIds, true);
                }

                /// <summary>
                /// Restarts all requested collections in a single batch call.
                /// </summary>
                [HttpPost]
                public void RestartCollections(ItemIdsRequest request)
                {
                        logger.DebugFormat("RestartCollections. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        webEnvObj.CreateProxy().RestartCollection(collectionIds);
                }

                /// <summary>
                /// Assigns the same PolicyIdentifier to each collection with one proxy call per
                /// collection, so a failure partway leaves the earlier collections already
                /// assigned.
                /// </summary>
                [HttpPost]
                public void AssignCollectionPolicy(ItemsWithPolicyIdentifierRequest itemsWithPolicyIdentifierRequest)
                {
                        logger.DebugFormat("AssignCollectionPolicy. Total: {0} collections. Policy Identifier: {1}.", itemsWithPolicyIdentifierRequest.ItemIds.Length, itemsWithPolicyIdentifierRequest.PolicyIdentifier);

                        IList<CollectionId> collectionIds = itemsWithPolicyIdentifierRequest.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        IWebProxy webProxy = webEnvObj.CreateProxy();

                        foreach (CollectionId collection in collectionIds)
                        {
                                webProxy.AssignCollectionPolicy(
                                        collection,
                                        itemsWithPolicyIdentifierRequest.PolicyIdentifier);
                        }
                }
                
                /// <summary>
                /// The ids here are CVD ids, kept as long and wrapped in PvdId rather than
                /// CollectionId.
                /// </summary>
                [HttpPost]
                public void SetDriverLibarary(ItemIdsRequest request)
                {
                        logger.DebugFormat("SetDriverLibarary. Total: {0} CVDs.", request.ItemIds.Count());

                        IList<PvdId> cvdsIDs = request.ItemIds.Select(id => new PvdId(id)).ToList();

                        webEnvObj.CreateProxy().SetDriverLibrary(cvdsIDs);
                }

        #endregion

                /// <summary>
                /// Looks up a single collection by id and returns the first element of the proxy's
                /// result, or null when the list is empty.
                /// </summary>
                public CollectionInfo GetCollectionInfo(int collectionId)
                {
                        IList<CollectionInfo> query = webEnvObj.CreateProxy().GetCollections(new List<CollectionId>{new CollectionId(collectionId)});
                        if (query.Count > 0)
                        {
                                return query[0];
                        }
                        return null;
                }

                /// <summary>
                /// Builds an edit view of a collection: its name, its description and all its CVDs
                /// sorted by name. It returns null unless the proxy returns exactly one match.
                /// </summary>
                public StaticCollectionData GetStaticCollection(int collectionId)
                {
                        CollectionId collection = new CollectionId(collectionId);
                        IList<CollectionInfo> colInfo = webEnvObj.CreateProxy().GetCollections(new List<CollectionId> { collection });
                        if ((colInfo!=null) && (colInfo.Count == 1))
                        {
                                CollectionInfo info = colInfo[0];
                                // A NumOfCVDs of -1 makes the method return null instead of data.
                                if (info.NumOfCVDs == -1)
                                {
                                        return null;
                                }
                                // All CVDs are fetched in one page by using the CVD count as the
                                // page size; for example, 350 CVDs give page 1 of size 350. A
                                // count of zero skips the call, and the result then holds an empty
                                // list.
                                QueryPage<ManagementCvdInfo> cvds = (info.NumOfCVDs <= 0) ? null : webEnvObj.CreateProxy().NextCollectionCvds(collection, new PageProperties { PageIndex = 1, PageSize = (int) info.NumOfCVDs, SortDescription = new SortDescription(ElementProperties.CVD_NAME, ElementsOrder.ASCENDING)});
                                return new StaticCollectionData
                                       {
                                               Id = collectionId,
                                               Name = info.Name, 
                                               Description = info.Description, 
                                               Cvds = (cvds != null) ? cvds.Elements : new List<ManagementCvdInfo>()
                                       };
                        }
                        return null;
                }

                /// <summary>
                /// Request body for AssignCollectionPolicy: collection ids plus the policy to
                /// assign to each one.
                /// </summary>
                public class ItemsWithPolicyIdentifierRequest
                {
                       public long[] ItemIds { get; set; }
                       public PolicyIdentifier PolicyIdentifier { get; set; }
                }

                /// <summary>
                /// Request body for UpdateManagedCollections. ItemIds are the collection ids that
                /// the CVD in CvdId should belong to once the update is done.
                /// </summary>
                public class ItemIdsWithCvdIdRequest
                {
                       public int[] ItemIds { get; set; }
                       public long CvdId { get; set; }
                }

                /// <summary>
                /// Response shape shared by the Validate actions: the per-item validation results
                /// plus the CVDs that passed.
                /// </summary>
                public class WebCollectionsAssignmentValidationResut
                {
                        public IList<ValidationResult> ValidationResults { get; set; }
                        public IList<MiniCvdInfo> CvdsPassedValidation { get; set; }
                }

                /// <summary>
                /// Checks whether the collections can be migrated with the given domain info, base
                /// layer and app layers, and returns the proxy's results.
                /// </summary>
                [HttpPost]
                public WebCollectionsAssignmentValidationResut ValidateCollectionMigration(OsMigrationRequest request)
                {
                        logger.TraceFormat("ValidateCollectionMigration. Total: {0} collections.", request.CollectionsIds.Count());

                        IList<CollectionId> collectionIds = request.CollectionsIds.Select(id => new CollectionId((int)id)).ToList();


                        // WebScrambler.ScrambleCredentails runs on request.DomainInfo before the
                        // proxy call, so the proxy receives the domain info after that step.
                        WebScrambler.ScrambleCredentails(request.DomainInfo,webEnvObj);

                        var result = webEnvObj.CreateProxy().ValidateCollectionMigration(collectionIds, request.DomainInfo, request.LayerIdentifier, request.AppLayerIdentifiers);

                        // Each proxy result is cast to ValidationResult for the response. The CVDs
                        // that passed are returned unchanged.
                        return new WebCollectionsAssignmentValidationResut
                               {
                                       ValidationResults = result.ValidationResults.Select(x => (ValidationResult)x).ToList(),
                                       CvdsPassedValidation = result.CvdsPassedValidation
                               };
                }

                /// <summary>
                /// Validates a driver-library assignment for the given collections, with the same
                /// result mapping as the migration check.
                /// </summary>
                [HttpPost]
                public WebCollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(ItemIdsRequest request)
                {
                        logger.TraceFormat("ValidateSetCollectionDriverLibrary. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        var result = webEnvObj.CreateProxy().ValidateSetCollectionDriverLibrary(collectionIds);

                        return new WebCollectionsAssignmentValidationResut
                               {
                                       ValidationResults = result.ValidationResults.Select(x => (ValidationResult)x).ToList(),
                                       CvdsPassedValidation = result.CvdsPassedValidation
                               };
                }

                /// <summary>
                /// Validates enforcing all layers on the collections' CVDs before EnforceAllLayers
                /// is called.
                /// </summary>
                [HttpPost]
                public WebCollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(ItemIdsRequest request)
                {
                        logger.TraceFormat("ValidateEnforceAllCollectionLayers. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        var result = webEnvObj.CreateProxy().ValidateEnforceAllCollectionLayers(collectionIds);

                        return new WebCollectionsAssignmentValidationResut
                               {
                                       ValidationResults = result.ValidationResults.Select(x => (ValidationResult)x).ToList(),
                                       CvdsPassedValidation = result.CvdsPassedValidation
                               };
                }

                /// <summary>
                /// Validates adding and removing layers for the collections. DownloadOnly is passed
                /// through to the proxy unchanged.
                /// </summary>
                [HttpPost]
                public WebCollectionsAssignmentValidationResut ValidateCollectionBiAssignment(ItemsWithLayerIdentifiersRequest request)
                {
                        logger.TraceFormat("ValidateCollectionBiAssignment. Total: {0} collections.", request.ItemIds.Count());

                        IList<CollectionId> collectionIds = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();

                        var result = webEnvObj.CreateProxy().ValidateCollectionBiAssignment(collectionIds, 
                                    request.LayerIdentifier, request.AddedLayerIdentifiers, request.RemovedLayerIdentifiers, request.DownloadOnly);

                        return new WebCollectionsAssignmentValidationResut
                               {
                                       ValidationResults = result.ValidationResults.Select(x => (ValidationResult)x).ToList(),
                                       CvdsPassedValidation = result.CvdsPassedValidation
                               };
                }

                /// <summary>
                /// Request body for EnforceAllLayers; Mcleanup is passed straight to the proxy as
                /// its last argument.
                /// </summary>
                public class ItemIdsWithBool
                {
                        public long[] ItemIds { get; set; }
                        public bool Mcleanup { get; set; }
                }

                /// <summary>
                /// Starts enforcing all layers on the given CVDs and returns the proxy's TaskInfo.
                /// The second list passed is always empty.
                /// </summary>
                [HttpPost]
                public TaskInfo EnforceAllLayers(ItemIdsWithBool request)
                {
                        logger.DebugFormat("EnforceAllLayers. Total: {0} CVDs.", request.ItemIds.Count());

                        IList<PvdId> cvdsIDs = request.ItemIds.Select(id => new PvdId(id)).ToList();
                        return webEnvObj.CreateProxy().EnforceAllLayers(cvdsIDs, new List<PvdId>(), request.Mcleanup);
                }

                /// <summary>
                /// Creates the collection with a null filter and then adds the CVDs to it using the
                /// id that AddCollection returns. The order matters, because the second call needs
                /// that new id.
                /// </summary>
                [HttpPost]
                public void AddStaticCollection(AddCollectionRequest request)
                {
                        logger.DebugFormat("AddStaticCollection. Name: {0}; Desc: {1}, Total Cvds: {2}.", request.Name, request.Desc, request.ItemIds.Count());

                        string name = request.Name;
                        string desc = request.Desc;
                        long[] cvdsIDs = request.ItemIds;

                        IWebProxy webProxy = webEnvObj.CreateProxy();

                        CollectionId addedCollectionId = webProxy.AddCollection(name, desc, null);
                        webProxy.AddCvdsToCollection(addedCollectionId.Id, cvdsIDs);
                }

                /// <summary>
                /// A dynamic collection is defined by a filter, not by listed CVDs. The grid
                /// FilterData is turned into a FilterExpression before AddCollection.
                /// </summary>
                [HttpPost]
                public void AddDynamicCollection(AddCollectionRequest request)
                {
                        logger.DebugFormat("AddDynamicCollection. Name: {0}; Desc: {1}, Filter: {2}.", request.Name, request.Desc, request.Filter);

                        string name = request.Name;
                        string desc = request.Desc;
                        FilterData filterData = request.Filter;

                        FilterExpression filter = NewFilterExpressionBuilder.BuildFilterExpression(filterData);

                        IWebProxy webProxy = webEnvObj.CreateProxy();
                        webProxy.AddCollection(name, desc, filter);
                }

                /// <summary>
                /// Applies an edit to a static collection in three steps: name and description,
                /// then added CVDs, then removed CVDs.
                /// </summary>
                [HttpPost]
                public void UpdateStaticCollection(EditCollectionRequest request)
                {
                        logger.DebugFormat("UpdateStaticCollection. CollectioId: {0}, Name: {1}, Desc: {2}, Total Add Cvds: {3}, Total Removed Cvds: {4}.",
                                request.CollectionId, request.Name, request.Desc, request.AddedItemIds.Count(), request.RemovedItemIds.Count());

                        // The same request.CollectionId is wrapped in a CollectionId for
                        // UpdateCollectionInfo and passed as a plain int to the add and remove
                        // calls.
                        CollectionId managementCollectionId = new CollectionId(request.CollectionId);
                        long[] cvdsToAdd = request.AddedItemIds;
                        long[] cvdsToRemove = request.RemovedItemIds;

                        IWebProxy webProxy = webEnvObj.CreateProxy();

                        // Setting the name and the description.
                        webEnvObj.CreateProxy().UpdateCollectionInfo(managementCollectionId, request.Name, request.Desc, null);

                        // Adding CVDs to the collection if needed.
                        if (cvdsToAdd != null && cvdsToAdd.Length > 0)
                        {
                                // An empty list of added ids skips this call.
                                webEnvObj.CreateProxy().AddCvdsToCollection(request.CollectionId, cvdsToAdd);
                        }

                        // Removing CVD from the collection if needed.
                        if (cvdsToRemove != null && cvdsToRemove.Length > 0)
                        {
                                // An empty list of removed ids skips this call. Removal runs after
                                // addition, so an id in both lists ends up removed.
                                webEnvObj.CreateProxy().RemoveCvdsFromCollection(request.CollectionId, cvdsToRemove);
                        }
                }
                
                /// <summary>
                /// Rewrites the name, the description and the filter in one call. The filter is
                /// rebuilt from request.Filter each time.
                /// </summary>
                [HttpPost]
                public void UpdateDynamicCollection(EditCollectionRequest request)
                {
                        logger.DebugFormat("UpdateDynamicCollection. CollectioId: {0}, Name: {1}, Desc: {2}",
                                request.CollectionId, request.Name, request.Desc);

                        webEnvObj.CreateProxy().UpdateCollectionInfo(new CollectionId(request.CollectionId), request.Name, request.Desc, NewFilterExpressionBuilder.BuildFilterExpression(request.Filter));
                }

                /// <summary>
                /// Syncs a CVD's static collection membership with the selected ids by diffing them
                /// against its current collections. For example, if the CVD is in {1, 2} and {2, 3}
                /// is selected, it is removed from 1, left in 2 and added to 3.
                /// </summary>
                public void UpdateManagedCollections(ItemIdsWithCvdIdRequest request)
                {
                        long cvdId = request.CvdId;
                        List<int> selectedCollectionsIDs = request.ItemIds.ToList();

                        IWebProxy webProxy = webEnvObj.CreateProxy();
                        IList<CollectionInfo> staticCollections = CvdStaticCollections(cvdId);
                        foreach (var collectionInfo in staticCollections)
                        {
                                int collectionId = collectionInfo.CollectionId.Id;
                                // A selected collection the CVD already belongs to is dropped from
                                // the list, so only new memberships remain for the add loop below.
                                if (selectedCollectionsIDs.Contains(collectionId))
                                {
                                        selectedCollectionsIDs.Remove(collectionId);
                                }
                                else
                                {
                                        // The CVD is removed from any current collection that is
                                        // not selected.
                                        webProxy.RemoveCvdsFromCollection(collectionId, new[] {cvdId});
                                }
                        }

                        foreach (var collectionId in selectedCollectionsIDs)
                        {
                                // Each remaining id gets its own add call; a duplicate id in the
                                // request gives a second call.
                                webProxy.AddCvdsToCollection(collectionId, new[] {cvdId});
                        }
                }

                /// <summary>
                /// Gathers the CVDs of all requested collections into one list without repeats,
                /// reading every page of each collection.
                /// </summary>
                [HttpPost]
                public IList<ManagementCvdInfo> FetchCollectionsCvds(ItemIdsRequest request)
                {
                        IList<CollectionId> collectionIDs = request.ItemIds.Select(id => new CollectionId((int)id)).ToList();
                        List<ManagementCvdInfo> managementCvdInfos = new List<ManagementCvdInfo>();

                        IWebProxy webProxy = webEnvObj.CreateProxy();
                        foreach (var collectionId in collectionIDs)
                        {
                                int pageIndex = 1;
                                while (true)
                                {
                                        QueryPage<ManagementCvdInfo> queryPage = webProxy.NextCollectionCvds(collectionId, CreatePageProperties(pageIndex));
                                        IList<ManagementCvdInfo> cvdInfos = queryPage.Elements;
                                        // Except uses ManagementCvdInfo equality to skip CVDs
                                        // already gathered from earlier pages or collections. A
                                        // CVD found in two collections is therefore listed once.
                                        List<ManagementCvdInfo> cvdsToAdd = cvdInfos.Except(managementCvdInfos).ToList();
                                        managementCvdInfos.AddRange(cvdsToAdd);
                                        // Stops at the last page, using the same 1-based paging
                                        // rule as RetrieveCommonOsVersion.
                                        if (pageIndex >= queryPage.PageCount)
                                        {
                                                break;
                                        }
                                        pageIndex++;
                                }
                        }
                        return managementCvdInfos.Distinct().ToList();
                }

                /// <summary>
                /// Paging used for full scans: 200 CVDs per page, sorted by CVD name ascending,
                /// with an empty And filter so nothing is excluded.
                /// </summary>
                public PageProperties CreatePageProperties(int pageIndex)
                {
                        SortDescription sortDescription = new SortDescription(ElementProperties.CVD_NAME, ElementsOrder.ASCENDING);
                        return new PageProperties(sortDescription, FilterExpressions.And(), pageIndex, 200);
                }

                /// <summary>
                /// POST entry point that unwraps CvdWrapper and calls the long overload.
                /// </summary>
                [HttpPost]
                public IList<CollectionInfo> CvdStaticCollections(CvdWrapper cvdId)
                {
                        return CvdStaticCollections(cvdId.CvdId);
                }

                /// <summary>
                /// Returns the static collections that contain the CVD. UpdateManagedCollections
                /// uses this as the current membership.
                /// </summary>
                public IList<CollectionInfo> CvdStaticCollections(long cvdId)
                {
                        IWebProxy webProxy = webEnvObj.CreateProxy();
                        return webProxy.GetCvdStaticCollections(cvdId);
                }

                /// <summary>
                /// Payload returned by GetStaticCollection for editing a static collection.
                /// </summary>
                public class StaticCollectionData
                {
                        public int Id { get; set; }
                        public string Name { get; set; }
                        public string Description { get; set; }
                        public IList<ManagementCvdInfo> Cvds { get; set; }
                }

                /// <summary>
                /// Request body that carries a single CVD id.
                /// </summary>
                public class CvdWrapper
                {
                        public long CvdId { get; set; }
                }

                /// <summary>
                /// Request body for ValidateCollectionBiAssignment: collection ids, a base layer
                /// and the layers to add and remove.
                /// </summary>
                public class ItemsWithLayerIdentifiersRequest
                {
                        public long[] ItemIds { get; set; }
                        public bool DownloadOnly { get; set; }
                        public ImageIdentifier LayerIdentifier { get; set; }
                        public IList<ImageIdentifier> AddedLayerIdentifiers { get; set; }
                        public IList<ImageIdentifier> RemovedLayerIdentifiers { get; set; }

                }

                /// <summary>
                /// Shared by RetrieveCollections and RetrieveStaticCollections, so any filter set
                /// on gridParams before the call reaches GetPageProperties.
                /// </summary>
                private QueryPage<CollectionInfo> getCollections(GridParams gridParams)
                {
                        PageProperties pageProperties = GetPageProperties(gridParams);

                        logger.DebugFormat("Get Collections. Page properties: {0}", pageProperties);

                        return webEnvObj.CreateProxy().GetCollections(pageProperties);
                }

                /// <summary>
                /// The same flow as getCollections, but it calls the proxy's count-returning query.
                /// </summary>
                private QueryPage<CollectionInfo> getCollectionsWithCount(GridParams gridParams)
                {
                        PageProperties pageProperties = GetPageProperties(gridParams);

                        logger.DebugFormat("Get Collections. Page properties: {0}", pageProperties);

                        return webEnvObj.CreateProxy().GetCollectionsWithCount(pageProperties);
                }

                /// <summary>
                ///     The filter data, created as a global variable, will ensure that the collections are of a type 'Static'.
                /// </summary>
                private static readonly FilterData staticCollectionsFilterData = new FilterData
                {
                        Field = NewFilterExpressionBuilder.And,
                        Children = new[]
                        {
                                new FilterData
                                {
                                        // The single child compares COLLECTION_TYPE for equality.
                                        // RetrieveStaticCollections puts this whole node under its
                                        // And with the grid filter.
                                        Field = (int)ElementProperties.COLLECTION_TYPE,
                                        Operator = (int)QueryFilterOperator.Codes.Eq,
                                        Value = null
                                }
                        }
                };
        }
}
