/*
 * Runs NHibernate Criteria queries for management storage: timeline lookups for one cvd within a
 * time window, a pending-layer lookup, and a quick search that maps free text to user/cvd pairs.
 * Each timeline method builds and runs a single query; most of them use the same overlap rule
 * (started before the window and still open at its start, or started inside it). The quick search
 * fills a quota of distinct users in up to three stages: user-name matches, then cvd-name matches,
 * then cvds without a named user. Later stages run only while users are still missing, and each
 * stage's results are added after the earlier ones.
 */
namespace Ralsalia.Server.Common.Database
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.SqlCommand;

    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Database.DataTypes;
    using Ralsalia.Server.Common.Entities;

    #endregion

    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        #region Public Methods and Operators

        /// <summary>
        /// Returns the BaseImage rows whose id is either the layer_id of a CvdBaseImageRelation for
        /// one of the given cvds with layerStatus equal to 1, or the pendingBaseImageID of one of
        /// those Pvd rows. Both subqueries run inside one SQL query, and the two id sets are joined
        /// with OR.
        /// </summary>
        public IList<BaseImage> GetAllCvdsPendingLayers(ISession session, IEnumerable<PvdId> cvdIds)
        {
            // The ids are read into an array once, so the enumerable is walked a single time and
            // both subqueries get the same values.
            var cvds = cvdIds.Select(x => x.Id).ToArray();

            return
                session.CreateCriteria<BaseImage>().Add(
                    Restrictions.Or(
                        Subqueries.PropertyIn(
                            "id",
                            DetachedCriteria.For<CvdBaseImageRelation>().Add(Restrictions.InG("cvd_id", cvds)).Add(
                                Restrictions.Eq("layerStatus", 1)).SetProjection(Projections.Property("layer_id"))),
                        Subqueries.PropertyIn(
                            "id",
                            DetachedCriteria.For<Pvd>().Add(Restrictions.InG("id", cvds)).Add(
                                Restrictions.IsNotNull("pendingBaseImageID")).SetProjection(
                                    Projections.Property("pendingBaseImageID"))))).List<BaseImage>();
        }

        /// <summary>
        /// Selects audit events whose time falls in the half-open window [startTime, endTime). An
        /// event with a time of 11:00 is left out when the window is 10:00 to 11:00, while one at
        /// 10:00 is kept. An event matches the cvd either through its own cvdId or through a
        /// containerId that belongs to a Container whose pvdId is this cvd. Results are sorted by
        /// time, oldest first.
        /// </summary>
        public IList<AuditEvent> GetTimelineAuditEvents(ISession session,
                                                        PvdId cvdId,
                                                        DateTime startTime,
                                                        DateTime endTime)
        {
            return
                session.CreateCriteria<AuditEvent>().Add(
                    Restrictions.And(
                        Restrictions.And(
                            Restrictions.Ge("time", startTime),
                            Restrictions.Lt("time", endTime)),
                        Restrictions.Or(
                            Restrictions.Eq("cvdId", cvdId.Id),
                            Subqueries.PropertyIn(
                                "containerId",
                                DetachedCriteria.For<Container>().Add(Restrictions.Eq("pvdId", cvdId.Id)).SetProjection(
                                    Projections.Id()))))).AddOrder(Order.Asc("time")).List<AuditEvent>();
        }

        /// <summary>
        /// Keeps events that overlap the window. Either the event started before startTime and its
        /// lastTime is at or after startTime or null (still open), or it started inside [startTime,
        /// endTime). With a window of 10:00 to 11:00, an event from 09:30 to 10:15 passes the first
        /// branch, as does one opened at 08:00 with no lastTime. An event from 09:00 to 09:50 fails
        /// both branches. The cvd match is the same as for audit events, and results are sorted by
        /// startTime.
        /// </summary>
        public IList<Entities.Event> GetTimelineEvents(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            return
                session.CreateCriteria<Entities.Event>().Add(
                    Restrictions.And(
                        Restrictions.Or(
                            Restrictions.And(
                                Restrictions.Lt("startTime", startTime),
                                Restrictions.Or(
                                    Restrictions.Ge("lastTime", startTime),
                                    Restrictions.IsNull("lastTime"))),
                            Restrictions.And(
                                Restrictions.Ge("startTime", startTime),
                                Restrictions.Lt("startTime", endTime))),
                        Restrictions.Or(
                            Restrictions.Eq("cvdId", cvdId.Id),
                            Subqueries.PropertyIn(
                                "containerId",
                                DetachedCriteria.For<Container>().Add(Restrictions.Eq("pvdId", cvdId.Id)).SetProjection(
                                    Projections.Id()))))).AddOrder(Order.Asc("startTime")).List<Entities.Event>();
        }

        /// <summary>
        /// The three CreateAlias calls use NHibernate's default inner join, so assignments without
        /// a task, pvd or baseImage are left out. The overlap rule is applied to the task's
        /// startTime and endTime, and the pvd id must equal the cvd id. Results are sorted by task
        /// start.
        /// </summary>
        public IList<Assignment> GetTimelineAssignments(ISession session,
                                                        PvdId cvdId,
                                                        DateTime startTime,
                                                        DateTime endTime)
        {
            return
                session.CreateCriteria<Assignment>().CreateAlias("task", "task").CreateAlias("pvd", "pvd").CreateAlias(
                    "baseImage",
                    "baseImage").Add(
                        Restrictions.And(
                            Restrictions.Or(
                                Restrictions.And(
                                    Restrictions.Lt("task.startTime", startTime),
                                    Restrictions.Or(
                                        Restrictions.Ge("task.endTime", startTime),
                                        Restrictions.IsNull("task.endTime"))),
                                Restrictions.And(
                                    Restrictions.Ge("task.startTime", startTime),
                                    Restrictions.Lt("task.startTime", endTime))),
                            Restrictions.Eq("pvd.id", cvdId.Id))).AddOrder(Order.Asc("task.startTime")).List<
                                                                                                              Assignment
                                                                                                              >();
        }

        /// <summary>
        /// Tasks are tied to the cvd only by appearing as the taskId of some audit event with this
        /// cvdId. That audit-event subquery has no time filter, so only the task's own times are
        /// checked against the window. No order is added, so row order is whatever the database
        /// returns.
        /// </summary>
        public IList<Task> GetTimelineTasks(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            return
                session.CreateCriteria<Task>().Add(
                    Restrictions.Or(
                        Restrictions.And(
                            Restrictions.Lt("startTime", startTime),
                            Restrictions.Or(
                                Restrictions.Ge("endTime", startTime),
                                Restrictions.IsNull("endTime"))),
                        Restrictions.And(
                            Restrictions.Ge("startTime", startTime),
                            Restrictions.Lt("startTime", endTime)))).Add(
                                Subqueries.PropertyIn(
                                    "id",
                                    DetachedCriteria.For<AuditEvent>().Add(
                                        Restrictions.Eq("cvdId", cvdId.Id)).Add(Restrictions.IsNotNull("taskId")).SetProjection(
                                            Projections.Property("taskId")))).List<Task>();
        }

        /// <summary>
        /// Applies the overlap rule to startTime and endTime and matches on pvdId. The result is
        /// unordered.
        /// </summary>
        public IList<DataTransaction> GetTimelineDataTransactions(ISession session,
                                                                  PvdId cvdId,
                                                                  DateTime startTime,
                                                                  DateTime endTime)
        {
            return
                session.CreateCriteria<DataTransaction>().Add(
                    Restrictions.Or(
                        Restrictions.And(
                            Restrictions.Lt("startTime", startTime),
                            Restrictions.Or(
                                Restrictions.Ge("endTime", startTime),
                                Restrictions.IsNull("endTime"))),
                        Restrictions.And(
                            Restrictions.Ge("startTime", startTime),
                            Restrictions.Lt("startTime", endTime)))).Add(Restrictions.Eq("pvdId", cvdId.Id)).List
                    <DataTransaction>();
        }

        /// <summary>
        /// Alarms use openTime and closeTime for the overlap rule. An alarm with a null closeTime
        /// that opened before the window is therefore included. The result is unordered.
        /// </summary>
        public IList<Alarm> GetTimelineAlarms(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            return
                session.CreateCriteria<Alarm>().Add(
                    Restrictions.Or(
                        Restrictions.And(
                            Restrictions.Lt("openTime", startTime),
                            Restrictions.Or(
                                Restrictions.Ge("closeTime", startTime),
                                Restrictions.IsNull("closeTime"))),
                        Restrictions.And(
                            Restrictions.Ge("openTime", startTime),
                            Restrictions.Lt("openTime", endTime)))).Add(Restrictions.Eq("pvdId", cvdId.Id)).List
                    <Alarm>();
        }

        /// <summary>
        /// Counts users by lower-cased presentation name, so profiles named "Bob" and "bob" add up
        /// to one distinct user.
        /// </summary>
        private static List<string> GetDistinctUsers(IEnumerable<CvdUserProfile> relevantUserProfiles)
        {
            return relevantUserProfiles.Select(GetPresentationCaseInsensitiveUserName).Distinct().ToList();
        }

        /// <summary>
        /// The result is built in three stages, each a query plus a call to
        /// SortAndTakeTopNOnlyRelevantUserProfiles with the input and per-user cvd limit. Lists
        /// from skipped stages stay empty, so the later Union and count steps work without null
        /// checks.
        /// </summary>
        public IList<UserCvdPair> GetWebUserCvdOnQuickSearch(ISession session,
                                                             string userInput,
                                                             int maxNumOfUsers,
                                                             int maxNumOfCvdsPerUser)
        {
            IList<CvdUserProfile> resultsByCvdName = new List<CvdUserProfile>();
            IList<CvdUserProfile> resultsForNoUserProfiles = new List<CvdUserProfile>();

            IList<CvdUserProfile> resultsByUserName =
                CreateByUserNameCriteria(session, userInput, maxNumOfUsers).List<CvdUserProfile>();

            // The quota below is counted from this post-processed list, not from the raw query
            // result.
            resultsByUserName = SortAndTakeTopNOnlyRelevantUserProfiles(userInput, maxNumOfCvdsPerUser, resultsByUserName);

            List<string> distinctUsers = GetDistinctUsers(resultsByUserName);

            // For example, with maxNumOfUsers 10 and 7 distinct users found by name, 3 users are
            // still missing. The value is never used as a negative limit, because both later
            // stages check that it is above zero.
            int stillMissingResultsNumber = maxNumOfUsers - distinctUsers.Count();

            // When the user-name stage already filled the quota, the cvd-name query is not run at
            // all.
            if (stillMissingResultsNumber > 0)
            {
                // The lower-cased names found so far are passed in, so the cvd-name query leaves
                // out those users.
                resultsByCvdName =
                    CreateByCvdNameCriteria(session, userInput, stillMissingResultsNumber, distinctUsers).List
                        <CvdUserProfile>();

                resultsByCvdName = SortAndTakeTopNOnlyRelevantUserProfiles(userInput,
                                                                           maxNumOfCvdsPerUser,
                                                                           resultsByCvdName);
            }

            // This always runs; when the block above was skipped, resultsByCvdName is empty and
            // nothing is subtracted. With 3 missing and 2 new distinct users found by cvd name, 1
            // remains.
            stillMissingResultsNumber -= GetDistinctUsers(resultsByCvdName).Count;

            if (stillMissingResultsNumber > 0)
            {
                // The query for cvds without a named user gets maxNumOfCvdsPerUser as its row
                // limit. Each Pvd it returns is wrapped in a stand-alone CvdUserProfile.
                resultsForNoUserProfiles =
                    CreateFakeCvdUserProfilesForProfilelessCvds(CreateByCvdNameForNoProfilesCvdsCriteria(session,
                                                                                                         userInput,
                                                                                                         maxNumOfCvdsPerUser));
                // Only results from the cvd-name stage are compared by PvdId here. Results from
                // the user-name stage are handled later by the Union.
                resultsForNoUserProfiles = FilterOutResultDuplicates(resultsForNoUserProfiles, resultsByCvdName);
                resultsForNoUserProfiles = SortAndTakeTopNOnlyRelevantUserProfiles(userInput,
                                                                                   maxNumOfCvdsPerUser,
                                                                                   resultsForNoUserProfiles);
            }

            // Union keeps order: user-name hits first, then cvd-name hits, then profileless cvds.
            // It drops items that are equal under CvdUserProfile's equality and default hash code.
            IList<CvdUserProfile> allResults =
                resultsByUserName.Union(resultsByCvdName).Union(resultsForNoUserProfiles).ToList();

            // DeviceId is read through Pvd.Container, so every profile must carry a Pvd with a
            // Container. All three queries require a non-null container id.
            return
                new List<UserCvdPair>(
                    allResults.Select(
                        userProfile =>
                        new UserCvdPair
                        {
                            Cvd = userProfile.Pvd,
                            User = GetPresentationUserName(userProfile),
                            DeviceId = userProfile.Pvd.Container.ContainerId
                        }));
        }

        /// <summary>
        /// Keeps the items of sourceList, in their order, whose PvdId is not in existingList.
        /// existingIds is a lazy sequence, so existingList is scanned again for every source item.
        /// </summary>
        private static IList<CvdUserProfile> FilterOutResultDuplicates(IList<CvdUserProfile> sourceList,
                                                                       IList<CvdUserProfile> existingList)
        {
            IEnumerable<long> existingIds = existingList.Select(e => e.PvdId);
            IEnumerable<CvdUserProfile> items = sourceList.Where(x => !existingIds.Contains(x.PvdId));

            return items.ToList();
        }

        /// <summary>
        /// Finds profiles for users whose effective name contains the input. The effective name is
        /// activationUserName, or localUserName when activationUserName is the empty string. A null
        /// activationUserName fails both the LIKE and the empty-string test in SQL, so such rows
        /// never match here.
        /// </summary>
        private static ICriteria CreateByUserNameCriteria(ISession session, string userInput, int maxNumOfUsers)
        {
            // The subquery lists distinct effective names under the alias "usName", sorted and
            // limited to maxNumOfUsers. For the input "ann", it yields "Joanna" from an activation
            // name and "annie" from a local name whose activation name is empty.
            var distinctUsersNames = DetachedCriteria.For<CvdUserProfile>().Add(
                Restrictions.Or(
                    Restrictions.Like("activationUserName", userInput, MatchMode.Anywhere),
                    Restrictions.And(
                        Restrictions.Eq("activationUserName", string.Empty),
                        Restrictions.Like(
                            "localUserName",
                            userInput, 
                            MatchMode.Anywhere)))).SetProjection(
                                Projections.ProjectionList().Add(
                                    Projections.Distinct(
                                        Projections.Conditional(
                                            Restrictions.Eq("activationUserName", string.Empty),
                                            Projections.Property("localUserName"),
                                            Projections.Property("activationUserName"))),
                                    "usName")).SetMaxResults(maxNumOfUsers).AddOrder(Order.Asc("usName"));

            // The outer query matches each profile back to a selected name using the same rule:
            // the activation name, or the local name when the activation name is empty. That way
            // every cvd of a selected user is returned. CreateCriteria("pvd") switches the later
            // aliases and restrictions to the Pvd. Related entities are fetched through left
            // joins, and only non-reference Pvds with a container are kept.
            return
                session.CreateCriteria<CvdUserProfile>().Add(
                    Restrictions.Or(
                        Subqueries.PropertyIn("activationUserName", distinctUsersNames),
                        Restrictions.And(
                            Restrictions.Eq("activationUserName", string.Empty),
                            Subqueries.PropertyIn("localUserName", distinctUsersNames)))).CreateCriteria(
                                "pvd",
                                JoinType.InnerJoin).CreateAlias("policy", "policy", JoinType.LeftOuterJoin).CreateAlias(
                                    "container",
                                    "container",
                                    JoinType.LeftOuterJoin).CreateAlias(
                                        "pendingBaseImage",
                                        "pendingBaseImage",
                                        JoinType.LeftOuterJoin).CreateAlias(
                                            "actualBaseImage",
                                            "actualBaseImage",
                                            JoinType.LeftOuterJoin).CreateAlias(
                                                "volume",
                                                "volume",
                                                JoinType.LeftOuterJoin).CreateAlias(
                                                    "container.branchReflector",
                                                    "containerBranchReflector",
                                                    JoinType.LeftOuterJoin).Add(
                                                        Restrictions.Eq("reference", false)).Add(
                                                            Restrictions.IsNotNull("container.id"));
        }

        /// <summary>
        /// Finds profiles attached to cvds whose name contains the input. Users are limited to
        /// stillMissingResultsNumber distinct effective names, which are optionally not in
        /// relevantDistinctUserProfiles.
        /// </summary>
        private static ICriteria CreateByCvdNameCriteria(ISession session,
                                                         string userInput,
                                                         int stillMissingResultsNumber,
                                                         List<string> relevantDistinctUserProfiles)
        {
            // Despite its name, this subquery projects CvdUserProfile ids, not Pvd ids. It selects
            // the profiles whose pvdId belongs to a non-reference Pvd with a container and a
            // matching name.
            var cvdIdsMatchingCvdName =
                DetachedCriteria.For<CvdUserProfile>().Add(
                    Subqueries.PropertyIn(
                        "pvdId",
                        DetachedCriteria.For<Pvd>().CreateAlias("container", "container", JoinType.LeftOuterJoin).Add(
                            Restrictions.Like("name", userInput, MatchMode.Anywhere)).Add(
                                Restrictions.IsNotNull("container.id")).Add(Restrictions.Eq("reference", false)).
                            SetProjection(Projections.ProjectionList().Add(Projections.Id())))).SetProjection(
                                Projections.ProjectionList().Add(Projections.Id()));

            // Effective names of those profiles, distinct and sorted, capped at the number of
            // users still missing.
            var distinctUsersNames =
                DetachedCriteria.For<CvdUserProfile>().Add(Subqueries.PropertyIn("id", cvdIdsMatchingCvdName)).
                    SetProjection(
                        Projections.ProjectionList().Add(
                            Projections.Distinct(
                                Projections.Conditional(
                                    Restrictions.Eq("activationUserName", string.Empty),
                                    Projections.Property("localUserName"),
                                    Projections.Property("activationUserName"))),
                            "usName")).SetMaxResults(stillMissingResultsNumber).AddOrder(Order.Asc("usName"));

            // With no earlier users, no exclusion is added and the subquery is used as built
            // above.
            if (relevantDistinctUserProfiles.Any())
            {
                // A name is excluded by the field that supplies it: activationUserName when it is
                // not empty, otherwise localUserName. The list holds the lower-cased names
                // produced by GetDistinctUsers.
                distinctUsersNames.Add(Restrictions.Or(
                    Restrictions.And(
                        Restrictions.Not(Restrictions.Eq("activationUserName", string.Empty)),
                        Restrictions.Not(
                            Restrictions.InG(
                                "activationUserName",
                                relevantDistinctUserProfiles))),
                    Restrictions.And(
                        Restrictions.Eq("activationUserName", string.Empty),
                        Restrictions.Not(
                            Restrictions.InG(
                                "localUserName",
                                relevantDistinctUserProfiles)))));
            }

            // Unlike the user-name criteria, this checks localUserName against the name set
            // without requiring an empty activationUserName. The container and reference filters
            // come from the inner Pvd subquery. The left-join aliases here match the ones in
            // CreateByUserNameCriteria.
            return
                session.CreateCriteria<CvdUserProfile>().Add(Subqueries.PropertyIn("id", cvdIdsMatchingCvdName)).Add(
                    Restrictions.Or(
                        Subqueries.PropertyIn("activationUserName", distinctUsersNames),
                        Subqueries.PropertyIn("localUserName", distinctUsersNames))).CreateCriteria(
                            "pvd",
                            JoinType.InnerJoin).CreateAlias("policy", "policy", JoinType.LeftOuterJoin).CreateAlias(
                                "container",
                                "container",
                                JoinType.LeftOuterJoin).CreateAlias(
                                    "pendingBaseImage",
                                    "pendingBaseImage",
                                    JoinType.LeftOuterJoin).CreateAlias(
                                        "actualBaseImage",
                                        "actualBaseImage",
                                        JoinType.LeftOuterJoin).CreateAlias(
                                            "volume",
                                            "volume",
                                            JoinType.LeftOuterJoin).CreateAlias(
                                                "container.branchReflector",
                                                "containerBranchReflector",
                                                JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Runs the Pvd query and wraps each cvd in a new, unsaved CvdUserProfile that carries its
        /// PvdId and the Pvd itself. The wrapper lets these results share the same sorting, dedup
        /// and mapping steps as real profiles.
        /// </summary>
        private static IList<CvdUserProfile> CreateFakeCvdUserProfilesForProfilelessCvds(ICriteria query)
        {
            return query.List<Pvd>().Select(cvd => new CvdUserProfile(cvd.PvdId, null, null, null, string.Empty, null) { Pvd = cvd }).ToList();
        }

        /// <summary>
        /// Selects non-reference Pvds with a container and a name containing the input. Each must
        /// either have no row in Users (the left join gives a null users.id) or a user whose
        /// activationUserName is empty. The limit parameter caps the number of rows returned.
        /// </summary>
        private static ICriteria CreateByCvdNameForNoProfilesCvdsCriteria(ISession session,
                                                                          string userInput,
                                                                          int stillMissingResultsNumber)
        {
            return
                session.CreateCriteria<Pvd>().CreateAlias("policy", "policy", JoinType.LeftOuterJoin).CreateAlias(
                    "container",
                    "container",
                    JoinType.LeftOuterJoin).CreateAlias(
                        "pendingBaseImage",
                        "pendingBaseImage",
                        JoinType.LeftOuterJoin).CreateAlias(
                            "actualBaseImage",
                            "actualBaseImage",
                            JoinType.LeftOuterJoin).CreateAlias(
                                "volume",
                                "volume",
                                JoinType.LeftOuterJoin).CreateAlias(
                                    "container.branchReflector",
                                    "containerBranchReflector",
                                    JoinType.LeftOuterJoin).CreateAlias(
                                        "Users",
                                        "users", JoinType.LeftOuterJoin).Add(Restrictions.Eq("reference", false)).Add(
                                            Restrictions.IsNotNull("container.id")).Add(
                                                Restrictions.Like(
                                                    "name",
                                                    userInput, MatchMode.Anywhere)).Add(
                                                        Restrictions.Or(
                                                            Restrictions.IsNull("users.id"),
                                                            Restrictions.Eq(
                                                                "users.activationUserName",
                                                                string.Empty))).SetMaxResults(
                                                                    stillMissingResultsNumber);
        }

        /// <summary>
        /// An empty or null activation name falls back to the local name, and a missing local name
        /// gives an empty string, so callers never get null.
        /// </summary>
        private static string GetPresentationUserName(CvdUserProfile cup)
        {
            if (!string.IsNullOrEmpty(cup.ActivationUserName))
            {
                return cup.ActivationUserName;
            }
            return cup.LocalUserName ?? string.Empty;
        }

        /// <summary>
        /// Uses the invariant culture, so the lower-casing and the distinct count do not depend on
        /// the server's culture settings.
        /// </summary>
        private static string GetPresentationCaseInsensitiveUserName(CvdUserProfile cup)
        {
            return GetPresentationUserName(cup).ToLowerInvariant();
        }

        #endregion
    }
}
