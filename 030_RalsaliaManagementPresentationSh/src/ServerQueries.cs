/*
 * Adapts server query functions into IDomainQuery objects. Each class stores three delegates: one
 * for paging from the start, one for paging around an anchor id and one for fetching elements by
 * id. It forwards each interface call to the matching delegate, and some classes also hold a fixed
 * scope value bound into their paging calls. GetElements always wraps the delegate's list in a
 * QueryResult. Nothing is validated or cached, so every call reaches its delegate.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// Scopes paging to one container type, which is passed ahead of the page properties to both
    /// paging delegates; GetElements does not receive it.
    /// </summary>
    public class DevicesQuery : IDomainQuery<ContainerInfo, ContainerId>
    {
        private readonly ContainerType containerType;

        private readonly Func<ContainerType, ConsolePageProperties, IQueryPage<ContainerInfo>> queryNextElements;
        private readonly Func<ContainerType, ConsolePageProperties, ContainerId, IQueryPage<ContainerInfo>>
            queryGetElementsPageOf;

        private readonly Func<IList<ContainerId>, IList<ContainerInfo>> queryGetElements;


        /// <summary>
        /// Delegates are stored without null checks, so a missing one fails with a
        /// NullReferenceException only when its method is first called.
        /// </summary>
        public DevicesQuery(ContainerType containerType,
            Func<ContainerType, ConsolePageProperties, IQueryPage<ContainerInfo>> queryNextElements,
            Func<ContainerType, ConsolePageProperties, ContainerId, IQueryPage<ContainerInfo>> queryGetElementsPageOf,
            Func<IList<ContainerId>, IList<ContainerInfo>> queryGetElements)
        {
            this.containerType = containerType;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryNextElements = queryNextElements;
            this.queryGetElements = queryGetElements;
        }


        #region Implementation of IDomainQuery<ContainerInfo,ContainerId>

        public IQueryPage<ContainerInfo> NextElements(ConsolePageProperties pageProperties)
        {
            // The page properties pass through unchanged; paging and its limits are left entirely
            // to the delegate.
            return queryNextElements(containerType, pageProperties);
        }

        public IQueryResult<ContainerInfo> GetElements(IList<ContainerId> ids)
        {
            IList<ContainerInfo> rv = queryGetElements(ids);
            // The returned list is wrapped as is, so a null list gives a QueryResult whose
            // Elements is null.
            return new QueryResult<ContainerInfo>(rv);
        }

        public IQueryPage<ContainerInfo> GetElementsPageOf(ConsolePageProperties pageProperties, ContainerId anchorId)
        {
            // Unlike GetElements, this call still receives the container type, followed by the
            // page properties and the anchor id.
            return queryGetElementsPageOf(containerType, pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Unscoped: every call forwards its own arguments unchanged to the matching delegate, adding
    /// no fixed value.
    /// </summary>
    public class EventsQuery : IDomainQuery<EventInfo, EventId>
    {
        private readonly Func<ConsolePageProperties, IQueryPage<EventInfo>> queryNextElements;
        private readonly Func<ConsolePageProperties, EventId, IQueryPage<EventInfo>> queryGetElementsPageOf;

        private readonly Func<IList<EventId>, IList<EventInfo>> queryGetElements;


        /// <summary>
        /// Delegate order here is next page, anchor page, then lookup by ids, the same order the
        /// fields are declared in.
        /// </summary>
        public EventsQuery(Func<ConsolePageProperties, IQueryPage<EventInfo>> queryNextElements,
            Func<ConsolePageProperties, EventId, IQueryPage<EventInfo>> queryGetElementsPageOf,
            Func<IList<EventId>, IList<EventInfo>> queryGetElements)
        {
            this.queryNextElements = queryNextElements;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryGetElements = queryGetElements;
        }

        #region Implementation of IDomainQuery<EventInfo,EventId>

        public IQueryPage<EventInfo> NextElements(ConsolePageProperties pageProperties)
        {
            return queryNextElements(pageProperties);
        }

        public IQueryResult<EventInfo> GetElements(IList<EventId> ids)
        {
            IList<EventInfo> rv = queryGetElements(ids);
            // An empty id list is handed to the delegate as is; no short-circuit or duplicate
            // removal happens here.
            return new QueryResult<EventInfo>(rv);
        }

        public IQueryPage<EventInfo> GetElementsPageOf(ConsolePageProperties pageProperties, EventId anchorId)
        {
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Binds a RoleId into NextElements only; GetElementsPageOf and GetElements do not receive the
    /// stored value.
    /// </summary>
    public class GroupsQuery : IDomainQuery<GroupInfo, GroupId>
    {
        /// <summary>
        /// Passed as the first argument of queryNextElements and nowhere else.
        /// </summary>
        private readonly RoleId groupId;
        private readonly Func<RoleId, ConsolePageProperties, IQueryPage<GroupInfo>> queryNextElements;

        private readonly Func<ConsolePageProperties, GroupId, IQueryPage<GroupInfo>>
            queryGetElementsPageOf;

        private readonly Func<IList<GroupId>, IList<GroupInfo>> queryGetElements;

        /// <summary>
        /// The scope value comes first in this constructor, before the three delegates, unlike the
        /// collection and folder queries, which take it last.
        /// </summary>
        public GroupsQuery(RoleId groupId, Func<RoleId, ConsolePageProperties, IQueryPage<GroupInfo>> queryNextElements, Func<ConsolePageProperties, GroupId, IQueryPage<GroupInfo>> queryGetElementsPageOf, Func<IList<GroupId>, IList<GroupInfo>> queryGetElements)
        {
            this.groupId = groupId;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryNextElements = queryNextElements;
            this.queryGetElements = queryGetElements;
        }

        #region IDomainQuery<GroupInfo,GroupId> Members

        public IQueryPage<GroupInfo> NextElements(ConsolePageProperties pageProperties)
        {
            // The stored RoleId precedes the page properties, matching DevicesQuery's argument
            // order.
            return queryNextElements(groupId, pageProperties);
        }

        public IQueryResult<GroupInfo> GetElements(IList<GroupId> ids)
        {
            IList<GroupInfo> rv = queryGetElements(ids);
            return new QueryResult<GroupInfo>(rv);
        }

        public IQueryPage<GroupInfo> GetElementsPageOf(ConsolePageProperties pageProperties, GroupId anchorId)
        {
            // Only the page properties and anchor reach the delegate here.
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Generic form of the unscoped pattern for any element type T and id type TS, forwarding to
    /// the three delegates exactly as EventsQuery does.
    /// </summary>
    public class AbstractQuery<T, TS> : IDomainQuery<T, TS>
    {
        private readonly Func<ConsolePageProperties, IQueryPage<T>> queryNextElements;
        private readonly Func<ConsolePageProperties, TS, IQueryPage<T>> queryGetElementsPageOf;

        private readonly Func<IList<TS>, IList<T>> queryGetElements;

        public AbstractQuery(Func<ConsolePageProperties, IQueryPage<T>> queryNextElements, Func<ConsolePageProperties, TS, IQueryPage<T>> queryGetElementsPageOf, Func<IList<TS>, IList<T>> queryGetElements)
        {
            this.queryNextElements = queryNextElements;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryGetElements = queryGetElements;
        }

        #region IDomainQuery<T,TS> Members

        public IQueryPage<T> NextElements(ConsolePageProperties pageProperties)
        {
            return queryNextElements(pageProperties);
        }

        public IQueryResult<T> GetElements(IList<TS> ids)
        {
            IList<T> rv = queryGetElements(ids);
            // Wraps the delegate's list without copying, so later changes to that list show
            // through Elements.
            return new QueryResult<T>(rv);
        }

        public IQueryPage<T> GetElementsPageOf(ConsolePageProperties pageProperties, TS anchorId)
        {
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Binds one collection into NextElements, passing collectionId after the page properties, the
    /// reverse of the order DevicesQuery and GroupsQuery use for their scope value.
    /// </summary>
    public class CVDCollectionQuery : IDomainQuery<ManagementCvdInfo, PvdId>
    {
        private readonly Func<ConsolePageProperties, CollectionId, IQueryPage<ManagementCvdInfo>> queryNextElements;
        private readonly Func<ConsolePageProperties, PvdId, IQueryPage<ManagementCvdInfo>> queryGetElementsPageOf;
        private readonly Func<IList<PvdId>, IList<ManagementCvdInfo>> queryGetElements;
        private readonly CollectionId collectionId;

        /// <summary>
        /// collectionId is the last constructor argument, after the three delegates.
        /// </summary>
        public CVDCollectionQuery(Func<ConsolePageProperties, CollectionId, IQueryPage<ManagementCvdInfo>> queryNextElements, Func<ConsolePageProperties, PvdId, IQueryPage<ManagementCvdInfo>> queryGetElementsPageOf, Func<IList<PvdId>, IList<ManagementCvdInfo>> queryGetElements, CollectionId collectionId)
        {
            this.queryNextElements = queryNextElements;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryGetElements = queryGetElements;
            this.collectionId = collectionId;
        }

        #region Implementation of IDomainQuery<ManagementCvdInfo,PvdId>

        public IQueryPage<ManagementCvdInfo> NextElements(ConsolePageProperties pageProperties)
        {
            // collectionId is appended after the page properties, as the type of queryNextElements
            // requires.
            return queryNextElements(pageProperties, collectionId);
        }

        public IQueryResult<ManagementCvdInfo> GetElements(IList<PvdId> ids)
        {
            IList<ManagementCvdInfo> rv = queryGetElements(ids);
            return new QueryResult<ManagementCvdInfo>(rv);
        }

        public IQueryPage<ManagementCvdInfo> GetElementsPageOf(ConsolePageProperties pageProperties, PvdId anchorId)
        {
            // No collectionId is passed, so anchor paging gets only the page properties and the
            // anchor id.
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Binds one folder into NextElements the same way CVDCollectionQuery binds a collection, with
    /// folderId after the page properties.
    /// </summary>
    public class FolderDriverQuery : IDomainQuery<DriverInfo, DriverId>
    {
        private readonly Func<ConsolePageProperties, FolderId, IQueryPage<DriverInfo>> queryNextElements;
        private readonly Func<ConsolePageProperties, DriverId, IQueryPage<DriverInfo>> queryGetElementsPageOf;
        private readonly Func<IList<DriverId>, IList<DriverInfo>> queryGetElements;
        private readonly FolderId folderId;

        /// <summary>
        /// folderId comes last, matching the constructor shape of CVDCollectionQuery.
        /// </summary>
        public FolderDriverQuery(Func<ConsolePageProperties, FolderId, IQueryPage<DriverInfo>> queryNextElements, Func<ConsolePageProperties, DriverId, IQueryPage<DriverInfo>> queryGetElementsPageOf, Func<IList<DriverId>, IList<DriverInfo>> queryGetElements, FolderId folderId)
        {
            this.queryNextElements = queryNextElements;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryGetElements = queryGetElements;
            this.folderId = folderId;
        }

        #region IDomainQuery<DriverInfo,DriverId> Members

        public IQueryPage<DriverInfo> NextElements(ConsolePageProperties pageProperties)
        {
            // folderId follows the page properties, as the delegate's type requires.
            return queryNextElements(pageProperties, folderId);
        }

        public IQueryResult<DriverInfo> GetElements(IList<DriverId> ids)
        {
            IList<DriverInfo> rv = queryGetElements(ids);
            return new QueryResult<DriverInfo>(rv);
        }

        public IQueryPage<DriverInfo> GetElementsPageOf(ConsolePageProperties pageProperties, DriverId anchorId)
        {
            // The folder is not passed here; only the page properties and anchor id reach the
            // delegate.
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Same element and id types as CVDCollectionQuery but with no collection bound, so
    /// NextElements passes only the page properties.
    /// </summary>
    public class CVDQuery : IDomainQuery<ManagementCvdInfo, PvdId>
    {
        private readonly Func<ConsolePageProperties, IQueryPage<ManagementCvdInfo>> queryNextElements;
        private readonly Func<ConsolePageProperties, PvdId, IQueryPage<ManagementCvdInfo>> queryGetElementsPageOf;
        private readonly Func<IList<PvdId>, IList<ManagementCvdInfo>> queryGetElements;


        public CVDQuery(Func<ConsolePageProperties, IQueryPage<ManagementCvdInfo>> queryNextElements, Func<ConsolePageProperties, PvdId, IQueryPage<ManagementCvdInfo>> queryGetElementsPageOf, Func<IList<PvdId>, IList<ManagementCvdInfo>> queryGetElements)
        {
            this.queryNextElements = queryNextElements;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryGetElements = queryGetElements;
        }

        #region Implementation of IDomainQuery<ManagementCvdInfo,PvdId>

        public IQueryPage<ManagementCvdInfo> NextElements(ConsolePageProperties pageProperties)
        {
            // Returns whatever page the delegate produces, including null, without inspecting it.
            return queryNextElements(pageProperties);
        }

        public IQueryResult<ManagementCvdInfo> GetElements(IList<PvdId> ids)
        {
            // The id list goes to the delegate unchanged, and its result is wrapped in a
            // QueryResult.
            IList<ManagementCvdInfo> rv = queryGetElements(ids);
            return new QueryResult<ManagementCvdInfo>(rv);
        }

        public IQueryPage<ManagementCvdInfo> GetElementsPageOf(ConsolePageProperties pageProperties, PvdId anchorId)
        {
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }

    /// <summary>
    /// Ids here are plain long values rather than a dedicated id type; calls forward unchanged as
    /// in EventsQuery.
    /// </summary>
    public class AssignmentsQuery : IDomainQuery<AssignmentInfo, long>
    {
        private readonly Func<ConsolePageProperties, IQueryPage<AssignmentInfo>> queryNextElements;
        private readonly Func<ConsolePageProperties, long, IQueryPage<AssignmentInfo>> queryGetElementsPageOf;

        private readonly Func<IList<long>, IList<AssignmentInfo>> queryGetElements;

        public AssignmentsQuery(Func<ConsolePageProperties, IQueryPage<AssignmentInfo>> queryNextElements, Func<ConsolePageProperties, long, IQueryPage<AssignmentInfo>> queryGetElementsPageOf, Func<IList<long>, IList<AssignmentInfo>> queryGetElements)
        {
            this.queryNextElements = queryNextElements;
            this.queryGetElementsPageOf = queryGetElementsPageOf;
            this.queryGetElements = queryGetElements;
        }

        #region IDomainQuery<AssignmentInfo,long> Members

        public IQueryPage<AssignmentInfo> NextElements(ConsolePageProperties pageProperties)
        {
            return queryNextElements(pageProperties);
        }

        /// <summary>
        /// Empty or duplicate ids reach the delegate unchanged; nothing is filtered here.
        /// </summary>
        public IQueryResult<AssignmentInfo> GetElements(IList<long> ids)
        {
            IList<AssignmentInfo> rv = queryGetElements(ids);
            return new QueryResult<AssignmentInfo>(rv);
        }

        public IQueryPage<AssignmentInfo> GetElementsPageOf(ConsolePageProperties pageProperties, long anchorId)
        {
            // The long anchor id and page properties are passed straight through.
            return queryGetElementsPageOf(pageProperties, anchorId);
        }

        #endregion
    }
}
