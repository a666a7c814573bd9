/*
 * Provides paged and by-id reads over NHibernate for many entity types. Many public Next methods
 * first set a default ascending id or name sort when the caller gave none. They then get a base
 * ICriteria from the common or management storage operations, or build one directly, and pass it
 * to a shared helper that applies the page filter and asks the query filter manager for one page.
 * Projection queries take a separate path: it builds a fresh projected filter manager per call and
 * wraps each row into a serializable result. By-id lookups use the nested GetElementById builder,
 * which queries ids in chunks and returns elements in the order the ids were given. Several
 * methods write a sort or filter back into the caller's PageProperties, and disconnect info is
 * served from a small cache keyed by PageProperties.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Server.Common.Entities;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Filter;
using Task = Ralsalia.Common.SerializedObjects.Task;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Holds collaborators taken from one database environment plus two pieces of instance state:
    /// the placeholder user used by NextCvds and the disconnect-info cache. Both are shared by
    /// every call made on this instance.
    /// </summary>
    public class PagingStorageOperations : BaseStorageOperations, IPagingStorageOperations
    {
        /// <summary>
        /// Supplies the base criteria for containers, policies, alarms, events, tasks, servers,
        /// drivers and the other shared entity lists.
        /// </summary>
        private readonly ICommonStorageOperations commonStorageOperations;
        /// <summary>
        /// Supplies the base criteria and lookups for CVDs, collections, reports, volumes,
        /// sub-transactions and instances, and loads full CVDs and user profiles for NextCvds.
        /// </summary>
        private readonly IManagementStorageOperations managementStorageOperations;

        /// <summary>
        /// Used for every non-projected page. Its ApplyFilters call changes the criteria it is
        /// given, so each caller passes a freshly built criteria.
        /// </summary>
        private readonly IQueryFilterManager filterManager;
        /// <summary>
        /// Turns each raw projection row (a scalar or an object array) into a
        /// QueryProjectionsResult. Both the projected paging path and disconnect info use it.
        /// </summary>
        private readonly IProjectionTransformer transformer;
        /// <summary>
        /// Kept so that NextCollectionAssignments can reach the collection storage operations when
        /// it resolves the CVDs of a dynamic collection.
        /// </summary>
        private readonly IPureDatabaseEnvironment databaseEnvironment;
        /// <summary>
        /// Placeholder profile registered under key 0 in NextCvds. A paged row whose UserProfileId
        /// is 0 therefore still finds a user entry to attach.
        /// </summary>
        private readonly CvdUserProfile emptyUser = new CvdUserProfile {Id = 0, ActivationUserName = string.Empty };
        /// <summary>
        /// Caches raw disconnect-info rows keyed by the request's PageProperties, so a hit depends
        /// on how PageProperties compares for equality. Each entry also records when it was fetched
        /// and for which hours-back window.
        /// </summary>
        private readonly ISimpleLruCache<PageProperties, DataPackage> queryLruCache = new SimpleLruCache<PageProperties, DataPackage>(10, Ralsalia.Common.Stat.CounterNames.LruShortDisconnectInfoCacheHitCount);

        /// <summary>
        /// The filter manager and projection transformer are created once here and reused by every
        /// call on this instance, while the storage operations are taken as provided by the
        /// environment.
        /// </summary>
        public PagingStorageOperations(IPureDatabaseEnvironment dbEnvironment)
        {
            databaseEnvironment = dbEnvironment;
            commonStorageOperations = dbEnvironment.CommonStorageOperations;
            managementStorageOperations = dbEnvironment.ManagementStorageOperations;
            filterManager = dbEnvironment.CreateQueryFilterManager();
            transformer = dbEnvironment.CreateProjectionTransformer();
        }

        /// <summary>
        /// Generic method to get the next elements from a container, according to the paging management object
        /// </summary>
        /// <typeparam name="T">The type of element to retreive</typeparam>        
        /// <param name="session">NHibernate Session</param>
        /// <param name="criteria">Initial filtering criteria</param>
        /// <param name="pageProperties">Descriptor of how to get the next page</param>
        /// <returns></returns>
        private IQueryPage<T> GetNextElementsList<T>(ISession session, ICriteria criteria, PageProperties pageProperties)
        {
            // Single-type form, where the row type returned is also the mapped table type used by
            // the filter manager.
            return GetNextElementsList<T, T>(session, criteria, pageProperties);
        }

        /// <summary>
        /// Generic method to get the next elements from a container, according to the paging management object
        /// </summary>
        /// <typeparam name="T">The type of element to be returned</typeparam>
        /// <typeparam name="TTableTypeObject">The type of the element that resides in our model</typeparam>
        /// <param name="session">NHibernate Session</param>
        /// <param name="criteria">Initial filtering criteria</param>
        /// <param name="pageProperties">Descriptor of how to get the next page</param>
        /// <returns></returns>
        private IQueryPage<T> GetNextElementsList<T, TTableTypeObject>(ISession session, ICriteria criteria, PageProperties pageProperties)
        {
            // Filters must be applied before GetNextPage so that the page elements, the page count
            // and the total are all computed from the filtered set. The page filter may be null,
            // and how that is handled is left to the filter manager.
            filterManager.ApplyFilters(session, criteria, pageProperties.Filter);
        	return filterManager.GetNextPage<T, TTableTypeObject>(session, criteria, pageProperties.SortDescription, pageProperties.PageIndex, pageProperties.PageSize);
        }

        private IQueryPage<T> GetElementsPageOf<T>(ISession session, ICriteria criteria, PageProperties pageProperties, object id)
        {
            // Same filtering as the next-page path, but the page is located by an element id and
            // the page size instead of by a page index.
            filterManager.ApplyFilters(session, criteria, pageProperties.Filter);
            return filterManager.GetPageOf<T>(session, criteria, pageProperties.SortDescription, id, pageProperties.PageSize);
        }

        /// <summary>
        /// Projected paging. A null Projections gives a null page rather than an empty one, so
        /// callers must check for null.
        /// </summary>
        private IQueryPage<QueryProjectionsResult> GetProjectedElementsList(ISession session, ICriteria criteria, PageProperties pageProperties)
        {
            if (pageProperties.Projections == null)
            {
                return null;
            }

            // A new ProjectedQueryFilterManager is built per call, so projections and projected
            // sorting never pass through the shared filterManager.
            IQueryFilterManager projectedFilterManager = new ProjectedQueryFilterManager();
            projectedFilterManager.ApplyFilters(session, criteria, pageProperties.Filter);                        
            // Order matters: filters, then projections, then sorting. Sorting receives the
            // projections so it can order by projected columns.
            projectedFilterManager.ApplyProjections(session, criteria, pageProperties.Projections);

            // When no sort is given, no projected sorting is applied here. The null
            // SortDescription is still passed on to GetNextPage.
            if (pageProperties.SortDescription != null)
            {
                projectedFilterManager.ApplySorting(criteria, pageProperties.SortDescription, pageProperties.Projections);
            }

            // With exactly one projection, NHibernate returns each row as a single scalar instead
            // of an object array, so the page must be read as object. Two or more projections give
            // object[] rows. Both branches copy the page metadata unchanged.
            if (pageProperties.Projections.ProjectionDescriptions.Count() == 1)
            {
                IQueryPage<object> page = projectedFilterManager.GetNextPage<object>(session, criteria, pageProperties.SortDescription, pageProperties.PageIndex, pageProperties.PageSize);
                return new QueryPage<QueryProjectionsResult>(
                    page.Elements.Select(transformer.WrapToSerializableType).ToList(),
                    page.PageCount,
                    page.PageIndex,
                    page.TotalElements,
                    page.NextPageAvailable);
            }
            else
            {
                IQueryPage<object[]> page = projectedFilterManager.GetNextPage<object[]>(session, criteria, pageProperties.SortDescription, pageProperties.PageIndex, pageProperties.PageSize);

                return new QueryPage<QueryProjectionsResult>(
                    page.Elements.Select(transformer.WrapToSerializableType).ToList(),
                    page.PageCount,
                    page.PageIndex,
                    page.TotalElements,
                    page.NextPageAvailable);
            }
        }

        

        /// <summary>
        /// Defaults the sort to ascending container id and writes it into the caller's
        /// PageProperties, so the same sort stays on any later reuse of that object.
        /// </summary>
        public IQueryPage<Container> NextContainers(ISession s, ContainerType containerType, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {                
                pageProperties.SortDescription = new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.ASCENDING);
            }
            ICriteria containers = commonStorageOperations.ListDbContainersFiltered(s, containerType, true);
            // A null base criteria gives an empty page with page count 1, page index 1, total 0
            // and no next page. The same empty-page shape is returned throughout this class.
            if (containers == null)
            {
                return new QueryPage<Container>(new List<Container>(), 1, 1, 0, false);
            }
            return GetNextElementsList<Container>(s, containers, pageProperties);
        }

        public IQueryPage<Container> GetContainersPageOf(ISession s, ContainerType containerType, PageProperties pageProperties, ContainerId containerId)
        {
            ICriteria containers = commonStorageOperations.ListDbContainersFiltered(s, containerType, true);
            // The container id's numeric value is what locates the page. No default sort is set
            // here, so the caller's sort, if any, decides the page boundaries.
            return GetElementsPageOf<Container>(s, containers, pageProperties, containerId.Id);
        }

		/// <summary>
		/// Defaults to ascending policy id. Rows come from the policy listing that carries a CVD
		/// count.
		/// </summary>
		public IQueryPage<PolicyWithCvdCount> NextPolicies(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.POLICY_ID, ElementsOrder.ASCENDING);
            }
            ICriteria policies = commonStorageOperations.ListDbPoliciesWithCvdCount(s);
            return GetNextElementsList<PolicyWithCvdCount>(s, policies, pageProperties);
        }

		/// <summary>
		/// Defaults to ascending alarm id before paging over the alarm listing.
		/// </summary>
		public IQueryPage<Alarm> NextAlarms(ISession s, PageProperties pageProperties)
		{
			if (pageProperties.SortDescription == null)
			{
				pageProperties.SortDescription = new SortDescription(ElementProperties.ALARM_ID, ElementsOrder.ASCENDING);
			}
			ICriteria alarmsCriteria = commonStorageOperations.ListDbAlarms(s);
			return GetNextElementsList<Alarm>(s, alarmsCriteria, pageProperties);
		}

        /// <summary>
        /// Defaults to ascending event id before paging over the event listing.
        /// </summary>
        public IQueryPage<Event> NextEvents(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.EVENT_ID, ElementsOrder.ASCENDING);
            }
            ICriteria eventsCriteria = commonStorageOperations.ListDbEvents(s);
            return GetNextElementsList<Event>(s, eventsCriteria, pageProperties);
        }

        /// <summary>
        /// Pages over the filtered CVD listing, ordered by ascending CVD id unless the caller chose
        /// a sort.
        /// </summary>
        public IQueryPage<Pvd> NextPvds(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
            }            
            
            ICriteria pvdsCriteria = managementStorageOperations.ListCvdsFiltered(s);
            if (pvdsCriteria == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            return GetNextElementsList<Pvd>(s, pvdsCriteria, pageProperties);
        }

        /// <summary>
        /// isBaseImage chooses between CVDs tied to base layer biId and CVDs tied to app layer
        /// biId, and both use the given layer status.
        /// </summary>
        public IQueryPage<Pvd> NextPvds(ISession s, PageProperties pageProperties, Int32 biId, LayerStatus layerStatus, Boolean isBaseImage)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
            }

            var cvdsCriteria = isBaseImage ? managementStorageOperations.ListCvdsFilteredWithBaseLayer(s, biId, layerStatus) :
                managementStorageOperations.ListCvdsFilteredWithAppLayer(s, biId, layerStatus);
            if (cvdsCriteria == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            return GetNextElementsList<Pvd>(s, cvdsCriteria, pageProperties);
        }

        /// <summary>
        /// App-layer variant without an image id: it narrows the listing only by the given layer
        /// status.
        /// </summary>
        public IQueryPage<Pvd> NextPvds(ISession s, PageProperties pageProperties, LayerStatus layerStatus)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
            }
            var cvdsCriteria = managementStorageOperations.ListCvdsFilteredWithAppLayer(s, layerStatus);
            if (cvdsCriteria == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            return GetNextElementsList<Pvd>(s, cvdsCriteria, pageProperties);
        }

        /// <summary>
        /// Adds the archived-only clause before defaulting the sort. Both steps change the caller's
        /// PageProperties, and the base criteria here includes archived CVDs.
        /// </summary>
        public IQueryPage<Pvd> NextArchivePvds(ISession session, PageProperties pageProperties)
        {
            AddArchiveFilter(pageProperties, true);
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
            }

            ICriteria cvdsCriteria = managementStorageOperations.ListCvdsFilteredIncludingArchive(session);
            if (cvdsCriteria == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            return GetNextElementsList<Pvd>(session, cvdsCriteria, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending report id before paging over the report listing.
        /// </summary>
        public IQueryPage<Report> NextReports(ISession session, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.REPORT_ID, ElementsOrder.ASCENDING);
            }

            ICriteria reportsCriteria = managementStorageOperations.ListDbReports(session);
            return GetNextElementsList<Report>(session, reportsCriteria, pageProperties);
        }

        /// <summary>
        /// Reports come back in the order of the given ids, and ids with no matching report are
        /// dropped.
        /// </summary>
        public IQueryResult<Report> GetReports(ISession session, IList<ReportId> ids)
        {
            GetElementById<Report, ReportId, Int64> elements = new GetElementById<Report, ReportId, Int64>();
            return elements.GetElements(session,
                ids, c => c.ReportId, cId => cId.Id);
        }


        /// <summary>
        /// Wraps any existing filter in a new And and adds a CVD_ARCHIVE_DATE comparison against
        /// null: Neq when archivedOnly is set, Eq otherwise. For example, filter F becomes And(F)
        /// with the archive clause added. A second call on the same PageProperties nests the result
        /// inside another And.
        /// </summary>
        private static void AddArchiveFilter(PageProperties pageProperties, bool archivedOnly)
        {
            FilterAndExpression filter = FilterExpressions.And();
            if (pageProperties.Filter != null)
                filter.FilterExpressions.Add(pageProperties.Filter);
            pageProperties.Filter = filter;
            pageProperties.Filter.FilterDescriptions.Add(
                new FilterDescription(
                    ElementProperties.CVD_ARCHIVE_DATE,
                    archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq,
                    null));
        }

        /// <summary>
        /// Restricts the page filter to entries whose archive date equals null before anything
        /// else. Because of this, PageProperties is changed even when an empty page is returned.
        /// </summary>
        public IQueryPage<Pvd> NextPvds(ISession s, CollectionId collectionId, PageProperties pageProperties)
        {
            AddArchiveFilter(pageProperties, false);
            Collection col = s.Get<Collection>(collectionId.Id);
            if (col == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            ICriteria pvds;
            // A collection with no filter is treated as a static membership list. No default sort
            // is set on this branch, unlike the dynamic branch below.
            if (col.Filter == null)
            {
                pvds = managementStorageOperations.ListCollectionCvdsFiltered(s, collectionId);
                if (pvds == null)
                {
                    return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
                }
                return GetNextElementsList<Pvd>(s, pvds, pageProperties);
            }
            // Dynamic collection: its stored filter is turned into an expression, and a null
            // expression gives an empty page.
            FilterExpression collectionFilter = managementStorageOperations.GetDynamicCollectionFilter(col);
            if (collectionFilter == null)
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            FilterExpression filter = pageProperties.Filter;
                // Combines the collection filter with the page filter, which already holds the
                // archive clause. The call then goes through the plain NextPvds, which also
                // defaults the sort to CVD id.
                FilterAndExpression newAnd = filter == null
                    ? FilterExpressions.And(collectionFilter)
                    : FilterExpressions.And(collectionFilter, filter);
                pageProperties.Filter = newAnd;
                return NextPvds(s, pageProperties);
        }

        /// <summary>
        /// Locates the page containing the given CVD id within the filtered CVD listing.
        /// </summary>
        public IQueryPage<Pvd> GetPvdsPageOf(ISession s, PageProperties pageProperties, PvdId pvdId)
        {
            ICriteria cvds = managementStorageOperations.ListCvdsFiltered(s);
            if (cvds == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            return GetElementsPageOf<Pvd>(s, cvds, pageProperties, pvdId.Id);
        }

        /// <summary>
        /// No default sort is set here, so page order follows whatever sort the caller supplied.
        /// </summary>
        public IQueryPage<CvdMigrationDownloadStatusView> GetCvdsMigrationDownloadOnlyStatuses(ISession s, PageProperties pageProperties)
        {            
            ICriteria views = s.CreateCriteria<CvdMigrationDownloadStatusView>();
            if (views == null)
            {
                return new QueryPage<CvdMigrationDownloadStatusView>(new List<CvdMigrationDownloadStatusView>(), 1, 1, 0, false);
            }
            return GetNextElementsList<CvdMigrationDownloadStatusView>(s, views, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending combined management node id.
        /// </summary>
        public IQueryPage<CombinedMgmtNode> NextManagementServerNodes(ISession session, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.COMBINED_MGMT_NODE_ID, ElementsOrder.ASCENDING);
            }

            ICriteria nodes = commonStorageOperations.ListCombinedMgmtNodes(session);
            return GetNextElementsList<CombinedMgmtNode>(session, nodes, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending layer group id. Rows come from the listing that pairs each layer
        /// group with its base layer.
        /// </summary>
        public IQueryPage<LayerGroupWithBaseLayer> NextLayerGroupsWithBaseLayer(ISession session, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.LAYERGROUP_ID, ElementsOrder.ASCENDING);
            }

            ICriteria nodes = commonStorageOperations.ListDbLayerGroupsWithBaseLayer(session);
            return GetNextElementsList<LayerGroupWithBaseLayer>(session, nodes, pageProperties);
        }

        /// <summary>
        /// Pages over rows that each pair a CVD id with one user profile id, using Pvd as the
        /// mapped table type. It then loads the full CVDs and profiles for that page and builds one
        /// Pvd per row.
        /// </summary>
        public IQueryPage<Pvd> NextCvds(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
            }

            ICriteria cvdsCriteria = managementStorageOperations.ListCvdsFilteredWithUserProfiles(s);
            if (cvdsCriteria == null)
            {
                return new QueryPage<Pvd>(new List<Pvd>(), 1, 1, 0, false);
            }
            IQueryPage<CvdWithOneUserDto> pagedCvds = GetNextElementsList<CvdWithOneUserDto, Pvd>(s, cvdsCriteria, pageProperties);

            IDictionary<long, Pvd> cvdsDictionary = new Dictionary<long, Pvd>();
            IDictionary<int, CvdUserProfile> usersDictionary = new Dictionary<int, CvdUserProfile>();

            // A single GetCvds call loads every CVD on the page. Dictionary.Add throws if two
            // returned CVDs share an id.
            foreach (Pvd cvd in managementStorageOperations.GetCvds(s,
                (from pvd in pagedCvds.Elements select new PvdId(pvd.CvdId)).ToList()))
            {
                cvdsDictionary.Add(cvd.PvdId.Id, cvd);
            }
            // Registers the placeholder user under key 0 before the real profiles, so rows with
            // UserProfileId 0 resolve to it.
            usersDictionary.Add(emptyUser.Id, emptyUser);
            foreach (CvdUserProfile profile in managementStorageOperations.GetUserProfilesById(s,
                (from cvd in pagedCvds.Elements select cvd.UserProfileId).ToList()))
            {
                // A profile without an activation user name takes its local user name instead.
                // This is set on the loaded profile object itself.
                if (string.IsNullOrEmpty(profile.ActivationUserName))
                {
                    profile.ActivationUserName = profile.LocalUserName;
                }
                usersDictionary.Add(profile.Id, profile);
            }

            IList<Pvd> cvdsList = new List<Pvd>();
            foreach (CvdWithOneUserDto cvdWithUserProfile in pagedCvds.Elements)
            {
                // Each row gets its own clone, so two rows with the same CvdId yield two Pvds,
                // each with only that row's user. Setting Users on a shared instance would
                // overwrite them. A row whose CVD or profile was not loaded makes the indexer
                // throw KeyNotFoundException.
                Pvd pvd = cvdsDictionary[cvdWithUserProfile.CvdId].Clone();
                pvd.Users = new HashSet<CvdUserProfile>(new List<CvdUserProfile>
                {
                    usersDictionary[cvdWithUserProfile.UserProfileId]
                });
                cvdsList.Add(pvd);
            }

            // Page count, index, total and next-page flag are taken from the row page, so they
            // count CVD-user rows rather than distinct CVDs.
            return new QueryPage<Pvd>(cvdsList, pagedCvds.PageCount, pagedCvds.PageIndex,
                pagedCvds.TotalElements, pagedCvds.NextPageAvailable);
        }

        /// <summary>
        /// Get the history of the given CVD
        /// </summary>
        /// <returns></returns>
        public IList<CvdHistoryEvent> GetPvdHistory(ISession s, PvdId cvdId, bool reference, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            // Runs the named GetCvdHistory query with the CVD id and three flags bound by name. At
            // most 200 rows are returned, with no paging beyond that cap.
            IList events =
                s.GetNamedQuery("GetCvdHistory")
                    .SetInt64("cvdId", cvdId.Id)
                    .SetBoolean("reference", reference)
                    .SetBoolean("includeSteadyStateTransactions", includeSteadyStateTransactions)
                    .SetBoolean("includeDebugEvents", includeDebugEvents)
                    .SetMaxResults(200)
                    .List();

            // Each row is cast to CvdHistoryEvent, and the result is copied into a new list.
            return events.Cast<CvdHistoryEvent>().ToList();
        }

        /// <summary>
        /// Defaults to ascending base image id. Rows come from the listing that carries a CVD
        /// count.
        /// </summary>
        public IQueryPage<BaseImageWithCvdCount> NextBIs(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
               pageProperties.SortDescription = new SortDescription(ElementProperties.BASE_IMAGE_ID, ElementsOrder.ASCENDING);
            }
            ICriteria bis = commonStorageOperations.ListDbBisWithCvdCount(s);
            return GetNextElementsList<BaseImageWithCvdCount>(s, bis, pageProperties);
        }

        /// <summary>
        /// Pages over the groups listed for the given role, with no default sort.
        /// </summary>
        public IQueryPage<DomainGroup> NextGroups(ISession s, RoleId role, PageProperties pageProperties)
        {
            ICriteria users = commonStorageOperations.ListDbGroups(s, role);
            return GetNextElementsList<DomainGroup>(s, users, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending task id before paging over the task listing.
        /// </summary>
        public IQueryPage<Task> NextTasks(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.TASK_ID, ElementsOrder.ASCENDING);
            }
            ICriteria domains = commonStorageOperations.ListDbTasks(s);
            return GetNextElementsList<Task>(s, domains, pageProperties);
        }

        public IQueryResult<Container> GetContainers(ISession s, IList<ContainerId> containerIds)
        {
            // Loads the containers with serverNode and branchReflector fetched eagerly, in the
            // order of the requested ids.
            IQueryResult<Container> containers = new GetElementById<Container, ContainerId, Int64>()
                .Join("serverNode").Join("branchReflector")
                .GetElements(s, containerIds,
                        c => c.ContainerId, cId => cId.Id
                    );
            IList<PvdId> pvdIds = new List<PvdId>();
            foreach (Container container in containers.AsList())
            {
                if (container.PvdId != null)
                {
                    pvdIds.Add(container.PvdId);
                }
                // pvd is pointed by container, mandating 2 separate sql queries
                // here we mimic the behviour of jointable query
                s.Evict(container);
            }
            // no joingtable available. do this the hard way, but 2 queries, instead N queries:
            IList<Pvd> pvds = RunLogicalInOperatorQuery<Pvd, long, PvdId>
                (s, pvdIds, pvdId => pvdId.Id, (fancyIds, fancySession) =>
                                                    fancySession.CreateCriteria(typeof(Pvd)).Add(Restrictions.InG("id", fancyIds)).List<Pvd>());

            // 2nd lap
            Dictionary<PvdId, Pvd> pvdsDictionary = new Dictionary<PvdId, Pvd>();
            foreach (Pvd pvd in pvds)
            {
                // Keyed by PvdId. The lookup below finds an entry only if PvdId compares by value,
                // and Add throws if two loaded Pvds share a PvdId.
                pvdsDictionary.Add(pvd.PvdId, pvd);
                // Loaded Pvds are detached too, so attaching them to detached containers stays
                // outside the session.
                s.Evict(pvd);
            }
            Pvd pvdReference;
            foreach (Container container in containers.AsList())
            {
                // Containers without a PvdId, or whose Pvd was not loaded, keep their Pvd unset.
                if (container.PvdId != null && pvdsDictionary.TryGetValue(container.PvdId, out pvdReference))
                {
                    container.Pvd = pvdReference;
                }                
            }

            return containers;
        }

        /// <summary>
        /// Get the next collections with pre-calculated count of CVDs
        /// </summary>
        /// <param name="s">NHibernate Session</param>        
        /// <param name="pageProperties">Descriptor of how to get the next page</param>
        /// <returns></returns>
        public IQueryPage<CollectionWithCount> NextCollectionsWithCount(ISession s, PageProperties pageProperties)
        {
            // Defaults to ascending collection name and pages over the entity that carries a
            // precomputed CVD count.
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.COLLECTION_NAME, ElementsOrder.ASCENDING);
            }
            ICriteria pols = s.CreateCriteria(typeof(CollectionWithCount));
            return GetNextElementsList<CollectionWithCount>(s, pols, pageProperties);
        }

        /// <summary>
        /// Get the next collections with on-the-fly calculated count of CVDs
        /// </summary>
        /// <param name="s">NHibernate Session</param>        
        /// <param name="pageProperties">Descriptor of how to get the next page</param>
        /// <returns></returns>
        public IQueryPage<CollectionWithCvdCount> NextCollections(ISession s, PageProperties pageProperties)
        {
            // Defaults to ascending collection name and pages over the entity whose CVD count is
            // computed when queried.
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.COLLECTION_NAME, ElementsOrder.ASCENDING);
            }
            ICriteria pols = s.CreateCriteria(typeof(CollectionWithCvdCount));
            return GetNextElementsList<CollectionWithCvdCount>(s, pols, pageProperties);
        }

        /// <summary>
        /// Plain int ids serve both as the match key and as the query value.
        /// </summary>
        public IQueryResult<PolicyWithCvdCount> GetPolicies(ISession s, IList<Int32> policyIds)
        {
            GetElementById<PolicyWithCvdCount, int, int> elements = new GetElementById<PolicyWithCvdCount, int, int>();
            return elements.GetElements(s, 
                policyIds, c => c.ID, cId => cId);
        }

        public IQueryResult<Pvd> GetPvds(ISession s, IList<PvdId> pvdIds)
        {
            // Eagerly fetches four associations. The extra restriction keeps only CVDs with a
            // non-null container, so requested CVDs without a container are missing from the
            // result.
            return new GetElementById<Pvd, PvdId, Int64>().Join("pendingBaseImage").Join("actualBaseImage").Join("policy").Join("volume")
                .GetElements(s, pvdIds,
                    c => c.PvdId, cId => cId.Id, Restrictions.IsNotNull("container")
                );
        }

        public IQueryResult<Alarm> GetAlarms(ISession s, IList<AlarmId> alarmIds)
        {
            GetElementById<Alarm, AlarmId, Int64> elements = new GetElementById<Alarm, AlarmId, Int64>();
            return elements.GetElements(s,
                alarmIds, c => c.AlarmId, cId => cId.Id);
        }

        /// <summary>
        /// Each instance's AppLayers is replaced by a new HashSet holding the same layers, and null
        /// stays null.
        /// </summary>
        public IQueryResult<RvmInstance> GetInstances(ISession s, IList<Int64> instancesGuids)
        {
            IQueryResult<RvmInstance> elements = new GetElementById<RvmInstance, Int64, Int64>().GetElements(s,
                instancesGuids, c => c.ID, cId => cId);
            foreach (RvmInstance instance in elements)
            {
                instance.AppLayers = instance.AppLayers == null ? null : new HashSet<BaseImage>(instance.AppLayers);
            }
            return elements;
        }

        public IQueryResult<RvmInstanceView> GetInstancesView(ISession s, IList<Int64> instancesGuids)
        {
            // Same id lookup and AppLayers copying as GetInstances, but for the view type.
            var elements = new GetElementById<RvmInstanceView, Int64, Int64>().GetElements(s,
                instancesGuids, c => c.ID, cId => cId);
            foreach (var instance in elements)
            {
                instance.AppLayers = instance.AppLayers == null ? null : new HashSet<BaseImage>(instance.AppLayers);
            }
            return elements;
        }

        /// <summary>
        /// Events come back in the order of the given ids, and missing ids are dropped.
        /// </summary>
        public IQueryResult<Event> GetEvents(ISession s, IList<EventId> eventIds)
        {
            GetElementById<Event, EventId, Int64> elements = new GetElementById<Event, EventId, Int64>();
            return elements.GetElements(s,
                eventIds, c => c.EventId, cId => cId.Id);
        }

        /// <summary>
        /// Raw Int64 ids are used both as the key and as the query value.
        /// </summary>
        public IQueryResult<AuditEvent> GetAuditEvents(ISession s, IList<Int64> eventIds)
        {
            GetElementById<AuditEvent, Int64, Int64> elements = new GetElementById<AuditEvent, Int64, Int64>();
            return elements.GetElements(s,
                eventIds, c => c.ID, cId => cId);
        }

        /// <summary>
        /// GroupId values are unwrapped to Int32 for the id query.
        /// </summary>
        public IQueryResult<DomainGroup> GetGroups(ISession s, IList<GroupId> groupIds)
        {
            GetElementById<DomainGroup, GroupId, Int32> elements = new GetElementById<DomainGroup, GroupId, Int32>();
            return elements.GetElements(s,
                groupIds, c => c.GroupId, cId => cId.Id);
        } 

        /// <summary>
        /// Raw int ids are used both as the key and as the query value.
        /// </summary>
        public IQueryResult<BaseImageWithCvdCount> GetBIs(ISession s, IList<Int32> biIds)
        {
            GetElementById<BaseImageWithCvdCount, Int32, Int32> elements = new GetElementById<BaseImageWithCvdCount, Int32, int>();
            return elements.GetElements(s, 
                biIds, c => c.ID, cId => cId);
        }

        /// <summary>
        /// TaskId values are unwrapped to Int32 for the id query.
        /// </summary>
        public IQueryResult<Task> GetTasks(ISession s, IList<TaskId> taskIds)
        {
            GetElementById<Task, TaskId, Int32> elements = new GetElementById<Task, TaskId, Int32>();
            return elements.GetElements(s,
                taskIds, c => c.TaskId, cId => cId.Id);
        }

        /// <summary>
        /// Defaults to ascending audit event id before paging over the audit event listing.
        /// </summary>
        public IQueryPage<AuditEvent> NextAuditEvents(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.AUDITEVENT_ID, ElementsOrder.ASCENDING);
            }

            ICriteria eventsCriteria = commonStorageOperations.ListDbAuditEvents(s);
            return GetNextElementsList<AuditEvent>(s, eventsCriteria, pageProperties);
        }

        /// <summary>
        /// Pages over the sub-transactions of one transaction, with no default sort.
        /// </summary>
        public IQueryPage<SubTransaction> NextSubTransactions(ISession s, TransactionId transactionId, PageProperties pageProperties)
        {
            ICriteria subTransactionsCriteria = managementStorageOperations.ListSubTransactionsCriteria(s, transactionId);
            return GetNextElementsList<SubTransaction>(s, subTransactionsCriteria, pageProperties);
        }

        public IQueryPage<DataTransaction> NextTransactions(ISession s, PageProperties pageProperties)
        {
            // The left join keeps transactions that have no base image, while the inner join drops
            // those without a cvdNameWithOrdinal row. The aliases let filters and sorts use
            // property paths under baseImage and cvdName.
            ICriteria transactionsCriteria = s.CreateCriteria(typeof(DataTransaction))
                .CreateAlias("baseImage", "baseImage", JoinType.LeftOuterJoin)
                .CreateAlias("cvdNameWithOrdinal", "cvdName", JoinType.InnerJoin);
            return GetNextElementsList<DataTransaction>(s, transactionsCriteria, pageProperties);
        }
        public IQueryPage<QueryProjectionsResult> GetTransactionProjections(ISession s, PageProperties pageProperties)
        {
            // Uses the same joins as NextTransactions, plus a subquery that keeps only
            // transactions whose pvdId belongs to a CVD with a non-null volume and reference equal
            // to false.
            ICriteria transactionsCriteria = s.CreateCriteria(typeof(DataTransaction))
                .CreateAlias("baseImage", "baseImage", JoinType.LeftOuterJoin)
                .CreateAlias("cvdNameWithOrdinal", "cvdName", JoinType.InnerJoin)
                .Add(Subqueries.PropertyIn("pvdId", DetachedCriteria.For<Pvd>()
                             .Add(Restrictions.IsNotNull("volume"))
                             .Add(Restrictions.Eq("reference", false))
                             .SetProjection(Projections.Id())
                      )
                );
            
            return GetProjectedElementsList(s, transactionsCriteria, pageProperties);
        }

        public IQueryPage<QueryProjectionsResult> GetSubTransactionProjections(ISession s, PageProperties pageProperties)
        {
            // Projects over all sub-transactions with no base restriction beyond the page filter.
            ICriteria transactionsCriteria = s.CreateCriteria(typeof (SubTransaction));
            
            return GetProjectedElementsList(s, transactionsCriteria, pageProperties);
        }

        public IQueryPage<QueryProjectionsResult> GetAssignmentProjections(ISession s, PageProperties pageProperties)
        {
            var assignmentCriteria = ListAssignments(s);
            // Uses the pvd alias created by ListAssignments. Because an absent pvd gives a null
            // reference that does not equal false in SQL, assignments without a CVD are excluded
            // despite the left join.
            assignmentCriteria.Add(Restrictions.Eq("pvd.reference", false));            

            return GetProjectedElementsList(s, assignmentCriteria, pageProperties);
        }

        /// <summary>
        /// The captured counter increments for every element, and only those with a count up to
        /// maxSize pass. For example, six rows with maxSize 5 keep the first five, and maxSize 0
        /// keeps none. ToList runs the enumeration once.
        /// </summary>
        protected static IList<T> TrimList<T>(IEnumerable<T> inList, int maxSize)
        {
            int i = 0;
            return inList.Where(element => ++i <= maxSize).ToList();
        }

        public IQueryPage<QueryProjectionsResult> GetDisconnectInfo(ISession s, PageProperties pageProperties, Int32 hoursBack)
        {
            // The page filter is discarded, and the caller's PageProperties is changed to hold no
            // filter.
            pageProperties.Filter = null;

            string sortBy;
            SortDescription order = pageProperties.SortDescription;
            int pageSize = pageProperties.PageSize;
            int pageIndex = pageProperties.PageIndex;

            // Only the four disconnect sort keys are accepted, and any other throws
            // ArgumentException. A null SortDescription fails here when order.SortBy is read.
            switch (order.SortBy)
            {
                case ElementProperties.DISCONNECT_SORT_BY_SUBNET: sortBy = "subnet"; break;
                case ElementProperties.DISCONNECT_SORT_BY_AVERAGE_DISCONNECTS: sortBy = "disconnects"; break;
                case ElementProperties.DISCONNECT_SORT_BY_NUM_DEVICES: sortBy = "devices"; break;
                case ElementProperties.DISCONNECT_SORT_BY_AVERAGE_UPLOAD_TIME: sortBy = "connectionTime"; break;
                default: throw new ArgumentException(order.SortBy.ToString());
            }
            // Read from configuration with 5 as the fallback, then passed to the query as the
            // disconnect interval.
            int shortDisconnectInterval = ConfigEnvironment.GetConfigNumericInt("shortDisconnectInterval", 5);
            DataPackage dataPackage = queryLruCache.Get(pageProperties);
            if (dataPackage != null)
            {
                // The cache renewal interval is in minutes, with 15 as the fallback. An entry is
                // dropped when it is at least that old or was fetched for a different hoursBack.
                // For example, an entry fetched exactly 15 minutes earlier is refetched.
                int shortDisconnectInfoCacheRenewalInterval = ConfigEnvironment.GetConfigNumericInt("shortDisconnectInfoCacheRenewalInterval", 15);
                if (DateTime.UtcNow - dataPackage.TimeStamp >= TimeSpan.FromMinutes(shortDisconnectInfoCacheRenewalInterval)
                    || dataPackage.HoursBack != hoursBack)
                {
                    queryLruCache.Remove(pageProperties);
                    dataPackage = null;
                }
            }
            IList<object[]> queryResult;
            if (dataPackage == null)
            {
                // Fetches one row more than the page size so the presence of a further page can be
                // detected. For example, pageIndex 3 with pageSize 20 skips 40 rows and requests
                // 21.
                IQuery query = s.GetNamedQuery("GetDisconnectInfo")
                    .SetString("sortBy", sortBy)
                    .SetInt32("order", (int)order.Order)
                    .SetInt32("lastHours", hoursBack)
                    .SetInt32("disconnectInterval", shortDisconnectInterval)
                    .SetInt32("maxResults", pageSize + 1)
                    .SetInt32("prevPagesContentCount", (pageIndex - 1) * pageSize);
                queryResult = query.List<object[]>();
                // The cached rows include the extra look-ahead row, so a cache hit trims and tests
                // it in the same way as a fresh query.
                queryLruCache.Add(pageProperties, new DataPackage { QueryResult = queryResult, TimeStamp = DateTime.UtcNow, HoursBack = hoursBack }, 1);
            }
            else
            {
                queryResult = dataPackage.QueryResult;
            }
            // More rows than the page size means at least one row lies past this page.
            bool pageLimitReached = queryResult.Count > pageSize;
            IList<QueryProjectionsResult> result = TrimList(queryResult, pageSize).Select(transformer.WrapToSerializableType).ToList();
            // Page count and total are not computed, and both are returned as int.MaxValue. Only
            // NextPageAvailable tells whether more rows follow.
            return new QueryPage<QueryProjectionsResult>(result, int.MaxValue, pageIndex, int.MaxValue, pageLimitReached);
        }

        public IQueryPage<QueryProjectionsResult> GetEventProjections(ISession s, PageProperties pageProperties)
        {
            // Left joins keep events that lack a short or long description, and the aliases let
            // projections name description properties.
            ICriteria eventsCriteria = s.CreateCriteria(typeof(Event))
                .CreateAlias("shortDescription", "shortDescription", JoinType.LeftOuterJoin)
                .CreateAlias("longDescription", "longDescription", JoinType.LeftOuterJoin);

            return GetProjectedElementsList(s, eventsCriteria, pageProperties);
        }

        public IQueryPage<QueryProjectionsResult> GetContainerProjections(ISession s, ContainerType containerType, PageProperties pageProperties)
        {
            // Defaults to ascending container id before projecting over the filtered container
            // listing.
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.ASCENDING);
            }

            ICriteria containers = commonStorageOperations.ListDbContainersFiltered(s, containerType, true);
            return GetProjectedElementsList(s, containers, pageProperties);
        }

        public IQueryPage<QueryProjectionsResult> GetCvdProjections(ISession s, PageProperties pageProperties)
        {
            // Projects over the filtered CVD listing. No default sort is set, so projected sorting
            // happens only if the caller supplied one.
            ICriteria cvdsCriteria = managementStorageOperations.ListCvdsFiltered(s);

            return GetProjectedElementsList(s, cvdsCriteria, pageProperties);
        }

        public IQueryResult<DataTransaction> GetTransactions(ISession s, IList<TransactionId> transactionIds)
        {
            GetElementById<DataTransaction, TransactionId, Int64> elements = new GetElementById<DataTransaction, TransactionId, Int64>();

            // The match key is a new TransactionId built from each loaded ID, so reordering relies
            // on TransactionId comparing by value.
            return elements.GetElements(s,
                transactionIds,
                c => new TransactionId(c.ID),
                cId => cId.Id);
        }

        /// <summary>
        /// Defaults to ascending driver id before paging over the driver listing.
        /// </summary>
        public IQueryPage<Driver> NextDrivers(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.DRIVER_ID, ElementsOrder.ASCENDING);
            }

            ICriteria driversCriteria = commonStorageOperations.ListDrivers(s);
            return GetNextElementsList<Driver>(s, driversCriteria, pageProperties);
        }

        /// <summary>
        /// Drivers come back in the order of the given ids, and missing ids are dropped.
        /// </summary>
        public IQueryResult<Driver> GetDrivers(ISession s, IList<DriverId> driverIds)
        {
            GetElementById<Driver, DriverId, Int64> elements = new GetElementById<Driver, DriverId, Int64>();

            return elements.GetElements(s,
                driverIds,                
                c => c.DriverId, 
                cId => cId.Id);
        }

        /// <summary>
        /// Defaults to ascending rules id before paging over the non-obsolete rules.
        /// </summary>
        public IQueryPage<BiRulesDetails> NextBiRulesDetails(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.BI_RULES_ID, ElementsOrder.ASCENDING);
            }

            ICriteria rulesCriteria = ListDbBiRulesDetails(s);
            return GetNextElementsList<BiRulesDetails>(s, rulesCriteria, pageProperties);
        }

        private static ICriteria ListDbBiRulesDetails(ISession s)
        {
            // Rows marked obsolete are excluded.
            return s.CreateCriteria(typeof(BiRulesDetails))
                .Add(Restrictions.Eq("obsolete", false));
        }

        public IQueryResult<BiRulesDetails> GetBiRulesDetails(ISession s, IList<BIRulesId> biRulesIds)
        {
            // BIRulesId values are unwrapped to int for the id query.
            GetElementById<BiRulesDetails, BIRulesId, int> elements = new GetElementById<BiRulesDetails, BIRulesId, int>();
            return elements.GetElements(s,
                biRulesIds, c => c.BiRulesId, cId => cId.Id);
        }

        /// <summary>
        /// Fetches pvd, container, baseImage and task eagerly through left outer joins. Assignments
        /// missing any of them are still listed, and the four aliases can be used by filters and
        /// sorts.
        /// </summary>
        private static ICriteria ListAssignments(ISession session)
        {
            ICriteria assignmentsCriteria = session.CreateCriteria(typeof(Assignment));
            assignmentsCriteria.SetFetchMode("pvd", FetchMode.Eager).CreateAlias("pvd", "pvd", JoinType.LeftOuterJoin);
            assignmentsCriteria.SetFetchMode("container", FetchMode.Eager).CreateAlias("container", "container", JoinType.LeftOuterJoin);
            assignmentsCriteria.SetFetchMode("baseImage", FetchMode.Eager).CreateAlias("baseImage", "baseImage", JoinType.LeftOuterJoin);
            assignmentsCriteria.SetFetchMode("task", FetchMode.Eager).CreateAlias("task", "task", JoinType.LeftOuterJoin);

            return assignmentsCriteria;
        }

        /// <summary>
        /// Pages over all assignments, with no default sort.
        /// </summary>
        public IQueryPage<Assignment> NextAssignments(ISession session, PageProperties pageProperties)
        {            
            ICriteria assignmentsCriteria = ListAssignments(session);
            return GetNextElementsList<Assignment>(session, assignmentsCriteria, pageProperties);
        }

        public IQueryPage<Assignment> NextCollectionAssignments(ISession session, PageProperties pageProperties, Int32 collectionId)
        {
            // A collection id that does not exist gives an empty page.
            Collection col = session.Get<Collection>(collectionId);
            if (col == null)
            {
                return new QueryPage<Assignment>(new List<Assignment>(), 1, 1, 0, false);
            }
            ICriteria assignmentsCriteria;
            if (col.Filter == null)
            {
                assignmentsCriteria = ListAssignments(session);
                // Static collection: the Collections association is joined under the alias
                // collections and restricted to this collection's id.
                assignmentsCriteria.CreateAlias("Collections", "collections").Add(Restrictions.Eq("collections.id", collectionId));
                return GetNextElementsList<Assignment>(session, assignmentsCriteria, pageProperties);
            }

            // dynamic collection: we first find out which cvds belong to this collection (using the filter).
            // then, we filter all assignments by that list of cvds
            IList<Pvd> collectionCvds = databaseEnvironment.CollectionStorageOperations.GetCollectionCvds(session, new CollectionId(collectionId));
            // Dynamic collection: the CVD ids resolved from its filter become an IN list on pvdId,
            // with all of them in one restriction.
            IList<long> onlyCvdsInCollection = collectionCvds.Select(o => o.PvdId.Id).ToList();
            assignmentsCriteria = ListAssignments(session)
                .Add(Restrictions.InG("pvdId", onlyCvdsInCollection));
            return GetNextElementsList<Assignment>(session, assignmentsCriteria, pageProperties);
        }

        public IQueryPage<Assignment> GetAssignmentsPageOf(ISession session, PageProperties pageProperties, Int64 assignmentId)
        {
            ICriteria assignmentsCriteria = ListAssignments(session);
            // Locates the page that holds the given assignment id among all assignments.
            return GetElementsPageOf<Assignment>(session, assignmentsCriteria, pageProperties, assignmentId);
        }

        public IQueryResult<Assignment> GetAssignments(ISession session, IList<Int64> assignmentIds)
        {
            // Fetches the same four associations eagerly and returns assignments in the order of
            // the given ids.
            return new GetElementById<Assignment, Int64, Int64>().Join("pvd").Join("baseImage").Join("container").Join("task")
                .GetElements(session, assignmentIds,
                    c => c.ID, cId => cId
                );
        }

        /// <summary>
        /// Defaults to ascending server id before paging over the server listing.
        /// </summary>
        public IQueryPage<ServerNode> NextServers(ISession session, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.SERVER_ID, ElementsOrder.ASCENDING);
            }

            ICriteria serversCriteria = commonStorageOperations.ListDbServers(session);
            return GetNextElementsList<ServerNode>(session, serversCriteria, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending gateway server id before paging over the gateway server listing.
        /// </summary>
        public IQueryPage<GatewayServerNode> NextGatewayServers(ISession session, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.GATEWAY_SERVER_ID, ElementsOrder.ASCENDING);
            }

            ICriteria serversCriteria = commonStorageOperations.ListDbGatewayServers(session);
            return GetNextElementsList<GatewayServerNode>(session, serversCriteria, pageProperties);
        }

        public IQueryResult<ServerNode> GetServers(ISession session, IList<Int64> ids)
        {
            // The ids are narrowed to Int32 for the query, while results are matched back through
            // their Int64 ID.
            GetElementById<ServerNode, Int64, Int32> elements = new GetElementById<ServerNode, Int64, Int32>();
            return elements.GetElements(session,
                ids, c => c.ID, cId => (Int32)cId);
        }

        public IQueryResult<GatewayServerNode> GetGatewayServers(ISession session, IList<Int64> ids)
        {
            // Same narrowing of ids to Int32 as GetServers, applied to gateway server nodes.
            GetElementById<GatewayServerNode, Int64, Int32> elements = new GetElementById<GatewayServerNode, Int64, Int32>();
            return elements.GetElements(session,
                ids, c => c.ID, cId => (Int32)cId);
        }


        /// <summary>
        /// Defaults to ascending volume id. Rows come from the listing that carries a CVD count.
        /// </summary>
        public IQueryPage<VolumeWithCvdCount> NextVolumes(ISession session, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.VOLUME_ID, ElementsOrder.ASCENDING);
            }

            ICriteria volumesCriteria = managementStorageOperations.ListDbVolumesWithCvdCount(session);
            return GetNextElementsList<VolumeWithCvdCount>(session, volumesCriteria, pageProperties);
        }

        /// <summary>
        /// Raw int ids are used both as the key and as the query value.
        /// </summary>
        public IQueryResult<VolumeWithCvdCount> GetVolumes(ISession session, IList<Int32> ids)
        {
            GetElementById<VolumeWithCvdCount, Int32, Int32> elements = new GetElementById<VolumeWithCvdCount, Int32, Int32>();
            return elements.GetElements(session,
                ids, c => c.Id, cId => cId);
        }

        public IQueryPage<Driver> NextDrivers(ISession s, FolderId folderId, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.DRIVER_ID, ElementsOrder.ASCENDING);
            }
            // The folder must exist before its drivers are listed, and a missing folder or a null
            // criteria gives an empty page.
            Folder folder = s.Get<Folder>(folderId.Id);
            if (folder == null)
            {
                return new QueryPage<Driver>(new List<Driver>(), 1, 1, 0, false);
            }
            ICriteria driversCriteria = managementStorageOperations.ListFolderDrivers(s, folderId);
            if (driversCriteria == null)
            {
                return new QueryPage<Driver>(new List<Driver>(), 1, 1, 0, false);
            }
            return GetNextElementsList<Driver>(s, driversCriteria, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending profile id before paging over all profiles.
        /// </summary>
        public IQueryPage<Profile> NextProfiles(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.PROFILE_ID, ElementsOrder.ASCENDING);
            }
            ICriteria profilesCriteria = s.CreateCriteria(typeof(Profile));
            return GetNextElementsList<Profile>(s, profilesCriteria, pageProperties);
        }

        /// <summary>
        /// ProfileId values are unwrapped to Int32 for the id query.
        /// </summary>
        public IQueryResult<Profile> GetProfiles(ISession s, IList<ProfileId> profileIds)
        {
            GetElementById<Profile, ProfileId, Int32> elements = new GetElementById<Profile, ProfileId, Int32>();
            return elements.GetElements(s,
                profileIds, c => c.ProfileId, cId => cId.Id);
        }

        /// <summary>
        /// Pages over CVDs whose pending or actual layer comes from an older version of the given
        /// image, with no default sort.
        /// </summary>
        public IQueryPage<Pvd> NextBIPreviousVersionCvds(ISession session, ImageIdentifier baseImageIdentifier, bool reference, PageProperties pageProperties)
        {
            ICriteria cvdsCriteria = managementStorageOperations.GetCvdsWithPendingOrActualLayerFromOlderVersionCriteria(session, baseImageIdentifier, reference);
            return GetNextElementsList<Pvd>(session, cvdsCriteria, pageProperties);
        }

        public IQueryPage<RvmInstanceView> NextInstances(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.RVM_INSTANCE_ID, ElementsOrder.ASCENDING);
            }

            ICriteria domatinsCriteria = managementStorageOperations.ListRvmInstancesFiltered(s);
            // A null page is passed back as null. Otherwise each instance's AppLayers is copied
            // into a new HashSet.
            IQueryPage<RvmInstanceView> queryResult = GetNextElementsList<RvmInstanceView>(s, domatinsCriteria, pageProperties);
            if (queryResult == null)
            {
                return null;
            }

            foreach (RvmInstanceView instance in queryResult.Elements)
            {
                instance.AppLayers = instance.AppLayers == null ? null : new HashSet<BaseImage>(instance.AppLayers);
            }
            return queryResult;
        }

        /// <summary>
        /// Defaults to ascending restriction id. Rows come from the entity that carries an
        /// entitlement count.
        /// </summary>
        public IQueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.RVM_RESTRICTION_ID,
                                                                     ElementsOrder.ASCENDING);
            }
            var rulesCriteria = s.CreateCriteria(typeof (RvmRestrictionWithEntitlementCount));
            return this.GetNextElementsList<RvmRestrictionWithEntitlementCount>(s, rulesCriteria, pageProperties);
        }

        public IQueryPage<RvmEntitlement> NextEntitlements(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.RVM_ENTITLEMENT_ID, ElementsOrder.ASCENDING);
            }
            // CreateAlias without a join type is an inner join, so entitlements lacking a source
            // VM or a restriction are excluded.
            ICriteria rulesCriteria = s.CreateCriteria(typeof(RvmEntitlement))
                .CreateAlias("sourceVm", "sourceVm")
                .CreateAlias("restriction", "restriction");
            IQueryPage<RvmEntitlement> queryResult = GetNextElementsList<RvmEntitlement>(s, rulesCriteria, pageProperties);
            if (queryResult == null)
            {
                return null;
            }

            // AppLayers and ADEntities are each replaced by a new HashSet of the same items, and
            // null stays null.
            foreach (RvmEntitlement entitlement in queryResult.Elements)
            {
                entitlement.AppLayers = entitlement.AppLayers == null ? null : new HashSet<BaseImage>(entitlement.AppLayers);
                entitlement.ADEntities = entitlement.ADEntities == null ? null : new HashSet<ActiveDirectoryEntity>(entitlement.ADEntities);
            }
            return queryResult;
        }

        /// <summary>
        /// Defaults to ascending source VM id before paging over all source VMs.
        /// </summary>
        public IQueryPage<RvmSourceVm> NextSourceVms(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.RVM_SOURCE_VM_ID,
                                                                     ElementsOrder.ASCENDING);
            }
            var rulesCriteria = s.CreateCriteria(typeof(RvmSourceVm));
            return this.GetNextElementsList<RvmSourceVm>(s, rulesCriteria, pageProperties);
        }

        /// <summary>
        /// Pages over all web report containers, with no default sort.
        /// </summary>
        public IQueryPage<WebReportContainer> NextWebReportContainers(ISession s, PageProperties pageProperties)
        {
            var rulesCriteria = s.CreateCriteria(typeof(WebReportContainer));
            return this.GetNextElementsList<WebReportContainer>(s, rulesCriteria, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending restriction id, over the plain restriction entity without counts.
        /// </summary>
        public IQueryPage<RvmRestriction> NextRvmRestrictions(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.RVM_RESTRICTION_ID,
                                                                     ElementsOrder.ASCENDING);
            }
            var rulesCriteria = s.CreateCriteria(typeof(RvmRestriction));
            return this.GetNextElementsList<RvmRestriction>(s, rulesCriteria, pageProperties);
        }

        /// <summary>
        /// Defaults to ascending id and excludes rows marked obsolete.
        /// </summary>
        public IQueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(ISession s, PageProperties pageProperties)
        {
            if (pageProperties.SortDescription == null)
            {
                pageProperties.SortDescription = new SortDescription(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_ID,
                                                                     ElementsOrder.ASCENDING);
            }
            var rulesCriteria = s.CreateCriteria(typeof(ActiveDirectoryEntity))
                .Add(Restrictions.Eq("obsolete", false));
            return this.GetNextElementsList<ActiveDirectoryEntity>(s, rulesCriteria, pageProperties);
        }

        #region Nested type: DataPackage
        /// <summary>
        /// One cached disconnect-info result. TimeStamp is stored in UTC and compared with
        /// DateTime.UtcNow.
        /// </summary>
        private class DataPackage
        {
            public DateTime TimeStamp { get; set; }
            public IList<object[]> QueryResult { get; set; }
            public Int32 HoursBack { get; set; }
        }

        #endregion

        #region Nested type: GetElementById

        /// <summary>
        /// Fluent builder for id lookups, where T is the entity, TS the caller's id type and TU the
        /// raw value queried. Join and Alias add to lists on the instance, so each lookup starts
        /// from a new instance.
        /// </summary>
        protected class GetElementById<T, TS, TU>
        {
            /// <summary>
            /// Each entity queried this way must map its identifier property under this name.
            /// </summary>
            private const String ID_FIELD_NAME = "id";
            private readonly List<String> aliasFields = new List<String>();
            private readonly List<String> fetchModeJoinFields = new List<String>();

            public GetElementById<T, TS, TU> Join(String fetchModeJoinField)
            {
                fetchModeJoinFields.Add(fetchModeJoinField);
                return this;
            }

            /// <summary>
            /// Fields added here become left outer join aliases named after the field itself.
            /// </summary>
            public GetElementById<T, TS, TU> Alias(String aliasField)
            {
                aliasFields.Add(aliasField);
                return this;
            }

            public IQueryResult<T> GetElements(ISession s, ICollection<TS> ids,
                Func<T, TS> extractId, Func<TS, TU> extractIdValue)
            {
                // Lookup with no extra restriction.
                return GetElements(s, ids, extractId, extractIdValue, null);
            }

            public IQueryResult<T> GetElements(ISession s, ICollection<TS> ids,
                Func<T, TS> extractId, Func<TS, TU> extractIdValue, ICriterion filter)
            {
                // Each caller id is mapped to its raw query value, keeping the caller's order and
                // any duplicates.
                List<TU> values = new List<TU>(ids.Count);
                values.AddRange(from i in ids select extractIdValue(i));
                ICriteria criteria = s.CreateCriteria(typeof(T));
                if (filter != null)
                {
                    criteria.Add(filter);
                }
                // Empty or null field names are skipped for both eager fetches and aliases.
                foreach (string field in fetchModeJoinFields.Where(field => !String.IsNullOrEmpty(field)))
                {
                    criteria.SetFetchMode(field, FetchMode.Eager);
                }
                foreach (string field in aliasFields.Where(field => !String.IsNullOrEmpty(field)))
                {
                    criteria.CreateAlias(field, field, JoinType.LeftOuterJoin);
                }
                IEnumerable<T> elements = GetElements<T, TU>(criteria, values);                
                // Chunked results are reordered to match the requested ids.
                IEnumerable<T> rv = SortById(elements, ids, extractId);

                return new SimpleQueryResult<T>(rv);
            }

            /// <summary>
            /// Get list of elements. For safety reasons (and MS limitations), the ids are queried in chunks of at most 2000.
            /// </summary>
            /// <typeparam name="TT">Object returned ot function caller</typeparam>
            /// <typeparam name="TSu">Object that indentifies key for IN operator</typeparam>
            /// <param name="criteria">NHibernate query</param>
            /// <param name="values">List of identifiers to select</param>
            /// <returns></returns>
            private static IEnumerable<TT> GetElements<TT, TSu>(ICriteria criteria, List<TSu> values)
            {
                List<TT> rv = new List<TT>();
                // number of parameters (here: valuesToIn) in SQL query is seriously limited. calculated: about 2098. 
                // lets put a constraint, so in all cases we would have no exceptions from driver:
                int maxValuesToIn = 2000;
                // For example, 4500 ids run three queries with 2000, 2000 and 500 values, while an
                // empty list runs none and returns an empty result.
                for (int i = 0, count = values.Count; i < count; i += maxValuesToIn)
                {
                    // C# version of python's valuesToIn[i:i + maxValuesToIn]:
                    List<TSu> valuesToIn = values.GetRange(i, Math.Min(maxValuesToIn, count - i));
                    // clone so the original criteria is not modified:
                    IList<TT> rvInSegment = ((ICriteria)((ICloneable)criteria).Clone()).Add(Restrictions.InG<TSu>(ID_FIELD_NAME, valuesToIn)).List<TT>();
                    // Chunk results are appended in chunk order, and reordering is done by the
                    // caller.
                    rv.AddRange(rvInSegment);
                }
                return rv;
            }

            private static IEnumerable<TT> SortById<TT, TTs>(IEnumerable<TT> elements, IEnumerable<TTs> ids, Func<TT, TTs> extractId)
            {
                // ToDictionary throws ArgumentException if two loaded elements yield the same id.
                Dictionary<TTs, TT> containersDictionary = elements.ToDictionary(extractId);

                // Output follows the requested order. Ids with no loaded element are skipped, and
                // a repeated id yields the same element twice. For example, ids 7, 3, 9 with
                // elements 3 and 7 loaded give 7 then 3.
                return ids.Where(id => containersDictionary.ContainsKey(id)).Select(id => containersDictionary[id]).ToList();
            }
        }
        #endregion
    }
}
