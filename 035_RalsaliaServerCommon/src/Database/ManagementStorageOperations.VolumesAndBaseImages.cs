/*
 * Runs NHibernate queries and updates for the management layer. It counts and loads Pvd entities
 * by removal, archive, reference, container and version state, and finds BaseImage and Policy
 * versions older than a given version. It also looks up elements by name, creates and edits
 * volumes, collections and policies, lists sub-transactions and admin groups, and sets action
 * flags on Pvd objects before migration or provisioning. Every public method works inside the
 * ISession the caller passes in. Apart from AddVolume, which calls Save, the update methods only
 * assign properties, so flushing and committing belong to the caller. The older-version queries
 * share one rule: the same id, and either a lower major or an equal major with a lower minor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Defines the methods for retrieving and updating Policies and Collections.
    /// </summary>
    /// <remarks>
    /// Responsible to perform certain operation related to the management layer, mainly consist of retrieve and update
    /// operations.
    /// </remarks>
    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        #region Methods

        #region Pvd

        /// <summary>
        /// Loads the Pvd rows for the given ids through GetCvds, with the container, volume and
        /// base image includes switched on.
        /// </summary>
        public IList<Pvd> GetCvdsWithContainersAndVolumesAndBIs(ISession session, IList<PvdId> pvdIds)
        {
            // The Include flags travel with the session and ids in one parameter object, so each
            // public variant differs only in which flags it sets before calling GetCvds.
            CvdsQueryParams queryParams = new CvdsQueryParams(session, pvdIds) {
                IncludeCvdContainers = true,
                IncludeVolume = true,
                IncludeBis = true,
            };

            return GetCvds(queryParams);
        }

        /// <summary>
        /// Get all stations with associated bis and policies
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvdIds"></param>
        /// <returns></returns>
        public IList<Pvd> GetCvdsWithContainersAndVolumesAndBIsAndObjects(ISession session, IEnumerable<PvdId> pvdIds) 
        {
            // Sets the same flags as the variant above, and also sets the container-objects and
            // policy flags. Callers that need policy data on each Pvd must use this overload
            // rather than the lighter one.
            CvdsQueryParams queryParams = new CvdsQueryParams(session, pvdIds) {
                IncludeCvdContainers = true,
                IncludeVolume = true,        
                IncludeContainerObjects = true,
                IncludePolicy = true,
                IncludeBis = true,
            };
            return GetCvds(queryParams);
        }

        /// <inheritdoc />
        public int CountLicensedCvds(ISession session)
        {
            // Counts Pvd rows that are not pending removal and are not references. The inner join
            // on container also drops every Pvd that has no container row, so a Pvd without a
            // container is never counted.
            ICriteria criteria = session.CreateCriteria(typeof(Pvd))
                .Add(
                    Restrictions.Eq("pendingRemoval", false) && Restrictions.Eq("reference", false))
                .CreateAlias("container", "container", JoinType.InnerJoin);

            // Count is the shared helper that executes the criteria. Its result is cast to int, so
            // this method's return type matches the interface.
            return (int)Count(criteria);
        }

        /// <inheritdoc />
        public int CountActiveCvds(ISession session)
        {
            // A Pvd counts as active when it is not pending removal, has no archive date and has a
            // container, which the inner join enforces. Unlike the licensed count, reference
            // entries are not excluded here.
            ICriteria criteria = session.CreateCriteria(typeof(Pvd))
                .Add(
                    Restrictions.Eq("pendingRemoval", false) &&
                    Restrictions.IsNull("archiveDate"))
                .CreateAlias("container", "container", JoinType.InnerJoin);

            // Casts the count to int in the same way as CountLicensedCvds.
            return (int)Count(criteria);
        }

        /// <inheritdoc />
        public int CountUnprotectedCvds(ISession session, int protectedCvdThresholdInDays)
        {
            // Builds the cut-off by moving the current UTC time back by the given number of days.
            // For example, a threshold of 7 days gives now minus 7 days. A Pvd with an older
            // lastUploadTime falls into the unprotected count when it runs a non-default version.
            DateTime thresholdDate = DateTime.UtcNow.AddDays(-protectedCvdThresholdInDays);

            /* SELECT COUNT() 
             * FROM PVD pvd 
             * WHERE 
             *      pvd.machineVersionMajor = x
             *      && pvd.machineVersionMinor = y
             *      && pvd.pendingRemoval = false
             *      && pvd.archiveDate IS NULL;
            */
            ICriteria currentVersionPvdsCriteria = session.CreateCriteria(typeof(Pvd))
                .Add(Restrictions.And(
                            Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
                            Restrictions.Eq("machineVersionMinor", ImageVersion.DefaultVersion.Minor)))
                .Add(Restrictions.Eq("pendingRemoval", false))
                .Add(Restrictions.IsNull("archiveDate"));

            /* SELECT COUNT() 
             * FROM PVD pvd 
             * WHERE 
             *      NOT(pvd.machineVersionMajor = x && pvd.machineVersionMinor = y)
             *      && pvd.pendingRemoval = false
             *      && pvd.archiveDate IS NULL
             *      && pvd.lastUploadTime < thresholdDate;
            */
            ICriteria diffrentVersionPvdsCriteria = session.CreateCriteria(typeof(Pvd))
                .Add(Restrictions.Not(Restrictions.And(
                            Restrictions.Eq("machineVersionMajor", ImageVersion.DefaultVersion.Major),
                            Restrictions.Eq("machineVersionMinor", ImageVersion.DefaultVersion.Minor))))
                .Add(Restrictions.Eq("pendingRemoval", false))
                .Add(Restrictions.IsNull("archiveDate"))
                .Add(Restrictions.Lt("lastUploadTime", thresholdDate))
                .CreateAlias("container", "container", JoinType.InnerJoin);

            // The two queries split the set by version: one matches the default major.minor and
            // the other matches everything else. Their conditions exclude each other, so adding
            // the counts counts no Pvd twice. Only the non-default query applies the upload
            // cut-off and the inner join on container. Every live Pvd on the default version is
            // counted whatever its upload time.
            return (int)Count(diffrentVersionPvdsCriteria) + (int)Count(currentVersionPvdsCriteria);
        }

        /// <inheritdoc/>
        public int CountCvdsResidingOnVolume(ISession session, Volume volume)
        {
            // Counts live Pvd rows on the given volume: those not pending removal, not archived,
            // and joined to a container. The volume entity is compared by its mapped association,
            // so the caller must pass a Volume loaded or attached in this session's terms.
            ICriteria licensedCvdsCriteria = session.CreateCriteria(typeof(Pvd))
                .Add(Restrictions.Eq("volume", volume)
                  && Restrictions.Eq("pendingRemoval", false)
                  && Restrictions.IsNull("archiveDate"))
                .CreateAlias("container", "container", JoinType.InnerJoin);

            // Casts the count to int in the same way as the other counters.
            return (int)Count(licensedCvdsCriteria);
        }
        #endregion

        /// <summary>
        /// Runs the criteria built by the method below and materialises the matching Pvd rows.
        /// Callers that need paging or extra filters should use the criteria method directly.
        /// </summary>
        public IList<Pvd> GetCvdsWithPendingOrActualLayerFromOlderVersion(ISession session,
            ImageIdentifier biIdentifier, bool isReference)
        {
            // The criteria is built fresh on each call, so nothing is shared between invocations.
            var criteria = GetCvdsWithPendingOrActualLayerFromOlderVersionCriteria(session, biIdentifier, isReference);
            return criteria.List<Pvd>();
        }

        /// <summary>
        /// Returns the criteria rather than a list, so callers can add restrictions or projections
        /// before running it.
        /// </summary>
        public ICriteria GetCvdsWithPendingOrActualLayerFromOlderVersionCriteria(ISession session, 
            ImageIdentifier biIdentifier, bool reference)
        {
            // Holds the version only for comparison. Example: with version 3.2, base images of the
            // same biid at 2.x, 3.0 and 3.1 count as older, while 3.2 and 4.0 do not.
            var imageVersion = biIdentifier.Version;
            // Detached subquery that projects the ids of every BaseImage version older than the
            // given one within the same biid. It is reused three times below, so all three tests
            // use the same older-version rule.
            DetachedCriteria olderBaseImagesIdsCriteria = DetachedCriteria.For<BaseImage>()
                .Add(Restrictions.And(
                        Restrictions.Eq("biid", biIdentifier.ID),
                        Restrictions.Or(
                            Restrictions.Lt("majorVersion", imageVersion.Major),
                            Restrictions.And(
                                Restrictions.Eq("majorVersion", imageVersion.Major),
                                Restrictions.Lt("minorVersion", imageVersion.Minor)))))
                .SetProjection(Projections.Property("id"));

            // The left outer join on container, followed by the IsNotNull test on c.id, keeps only
            // Pvd rows that have a container. The other aliases join related rows without
            // filtering on them. A Pvd matches when its pending or actual base image is older, or
            // when a CvdBaseImageRelation row links it through layer_id to an older version.
            ICriteria criteria = session.CreateCriteria(typeof(Pvd))
                .Add(Restrictions.Eq("pendingRemoval", false))
                .CreateAlias("container", "c", JoinType.LeftOuterJoin)
                .CreateAlias("volume", "volume", JoinType.LeftOuterJoin)
                .Add(Restrictions.IsNotNull("c.id"))
                .CreateAlias("pendingBaseImage", "pendingBaseImage", JoinType.LeftOuterJoin)
                .CreateAlias("actualBaseImage", "actualBaseImage", JoinType.LeftOuterJoin)
                .Add(Restrictions.Or(
                    Restrictions.Or(
                        Subqueries.PropertyIn("pendingBaseImageID", olderBaseImagesIdsCriteria),
                        Subqueries.PropertyIn("actualBaseImageID", olderBaseImagesIdsCriteria)),
                    Subqueries.PropertyIn("id", DetachedCriteria.For<CvdBaseImageRelation>()
                                                                .Add(Subqueries.PropertyIn("layer_id", olderBaseImagesIdsCriteria))
                                                                .SetProjection(Projections.Property("cvd_id"))
                                    )));
            // The reference filter is added last with a plain equality, so reference and
            // non-reference entries are never mixed in one result.
            criteria.Add(Restrictions.Eq("reference", reference));
            // The criteria has not been executed yet, so the caller decides when the query runs.
            return criteria;
        }

        #region Policy
        /// <inheritdoc/>
        public void UpdatePolicyInfoForAllVersion(ISession session, PolicyIdentifier policyIdentifier, string name,
            string description)
        {
            // Loads every non-obsolete version that shares the policyid. The version part of the
            // identifier is not used in this query, so all versions are selected.
            ICriteria getPoliciesVersionsCriteria = session.CreateCriteria(typeof(Policy))
                                .Add(Restrictions.Eq("policyid", policyIdentifier.ID))
                                .Add(Restrictions.Eq("obsolete", false));

            // The rows are loaded into the session. The property changes made below are tracked as
            // changes to those entities rather than issued as direct updates.
            IList<Policy> policyVersions = getPoliciesVersionsCriteria.List<Policy>();
            // Each loaded version receives the same name. Only the version that equals the
            // identifier's version also receives the description, as decided inside
            // UpdatePolicyInfo.
            foreach (Policy policyVersion in policyVersions)
            {
                // An empty list leaves nothing changed and raises no error.
                UpdatePolicyInfo(policyIdentifier, policyVersion, name, description);
            }
        }

        /// <summary>
        /// Update policy's name and description in a passed policy.
        /// </summary>
        /// <param name="identifier">the identifier of the policy to update.</param>
        /// <param name="policy">The policy to update.</param>
        /// <param name="name">Optional. The new policy name if not null.</param>
        /// <param name="description">Optional. The new policy description if not null</param>
        private static void UpdatePolicyInfo(PolicyIdentifier identifier, Policy policy, string name, string description)
        {
            // A null or empty name means "keep the current name", so a policy name can never be
            // cleared to empty through this path.
            bool isNameProvided = !string.IsNullOrEmpty(name);
            // The description test is only for null, so an empty string is accepted and clears the
            // description, unlike the name.
            bool isDescriptionProvided = description != null;

            // Name changes apply to every version passed in, which keeps all versions of one
            // policy under a single name.
            if (isNameProvided)
            {
                // Assigns the name on the tracked entity; it is written to the database when the
                // session flushes.
                policy.Name = name;
            }

            // We update description only if we are currently in the correct version of the policy
            if (isDescriptionProvided && policy.GetVersion() == identifier.Version)
            {
                // Example: for an identifier at version 2.1, the versions 1.0 and 2.0 keep their
                // descriptions and only 2.1 gets the new one.
                policy.Description = description;
            }
        }

        #endregion

        #region Collection

        /// <inheritdoc/>
        public void UpdateCollectionInfo(ISession session, CollectionId collectionId, string name,
             string description, FilterExpression filterExpression)
        {
            // GetCollection supplies the entity that the assignments below change.
            Collection collection = GetCollection(session, collectionId);
            // As with policies, a null or empty name leaves the collection name unchanged.
            if (!string.IsNullOrEmpty(name))
            {
                // Assigns the new name on the collection.
                collection.Name = name;
            }

            // An empty description string is stored as given; only null means no change.
            if (description != null)
            {
                // Assigns the new description on the collection.
                collection.Description = description;
            }

            // Unlike name and description, the filter is always overwritten with the serialized
            // form of the expression passed in. Callers wanting to keep the filter must pass the
            // current expression back.
            collection.Filter = FilterExpressionSerializer.Serialize(filterExpression);
        }

        #endregion

        #region Group

        /// <inheritdoc/>
        public DomainGroup GetGroupByName(ISession session, string name)
        {
            // Returns the first DomainGroup whose name equals the argument, or null when none
            // matches.
            return GetElementByName<DomainGroup>(session, name);
        }

        #endregion

        #region Collection

        /// <inheritdoc/>
        public Collection GetCollectionByName(ISession session, string name)
        {
            // Returns the first Collection whose name equals the argument, or null when none
            // matches. The lookup does not filter on an obsolete flag.
            return GetElementByName<Collection>(session, name);
        }

        #endregion

        #region Volume

        /// <inheritdoc/>
        public Volume GetVolumeByName(ISession session, string name)
        {
            // Returns the first Volume whose name equals the argument, or null when none matches.
            return GetElementByName<Volume>(session, name);
        }

        /// <inheritdoc/>
        public IList<Volume> GetVolumes(ISession session)
        {
            // Returns every Volume row with no filter or ordering.
            return session.CreateCriteria<Volume>().List<Volume>();
        }

        /// <summary>
        /// Creates and saves a new volume; the caller supplies only the identity and the
        /// configuration.
        /// </summary>
        public Volume AddVolume(ISession session, string name, string path, string description, SisVolumeConfig config)
        {
            // Capacity and free space start at 0 and block size at -1 rather than being measured
            // here. The volume starts mounted and accepting. The config object is stored as an XML
            // string, not as a structured column.
            var volume = new Volume()
            {
                Name = name,
                Path = path,
                Description = description,
                Capacity = 0,
                FreeSpace = 0,
                State = VolumeState.Mounted,
                UserState = VolumeUserState.Accepting,
                VolumeConfig = XmlUtils.XmlSerializeObjectToString(config),
                BlockSize = -1
            };

            // Save makes the entity persistent in the session and gives it an identifier; the
            // insert may be deferred until the session flushes.
            session.Save(volume);
            // The returned instance is the one attached to the session, so later changes to it are
            // tracked.
            return volume;
        }

        /// <summary>
        /// Overwrites name, path and description unconditionally. Null arguments are assigned as
        /// given, unlike the null checks in the collection and policy updates.
        /// </summary>
        public void UpdateVolumeInfo(ISession session, int id, string name, string path, string description)
        {
            // Loads the volume through the shared commonStorageOperations helper by numeric id.
            var volume = commonStorageOperations.GetVolume(session, id);
            // There is no Save call. The assignments reach the database through the session's
            // change tracking when it flushes.
            volume.Name = name;
            volume.Path = path;
            volume.Description = description;
        }

        /// <summary>
        /// Get volumes from db along with cvd count for each volume
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public ICriteria ListDbVolumesWithCvdCount(ISession session)
        {
            // Returns an unexecuted criteria over the VolumeWithCvdCount mapping, so callers can
            // add restrictions before listing.
            return session.CreateCriteria(typeof(VolumeWithCvdCount));
        }
        #endregion

        #region Base Image

        /// <inheritdoc/>
        public IList<BaseImage> GetBaseImageByName(ISession session, string name)
        {
            // Returns every BaseImage with the name, including obsolete versions, as a list that
            // is empty when none match.
            return session.CreateCriteria<BaseImage>().Add(Restrictions.Eq("name", name)).List<BaseImage>();
        }

        /// <inheritdoc/>
        public IList<BaseImageWithCvdCount> GetBaseImageWithCvdCountByName(ISession session, string name)
        {
            // Same name lookup over the count-bearing mapping, but obsolete versions are excluded
            // here.
            return session.CreateCriteria<BaseImageWithCvdCount>()
                .Add(Restrictions.Eq("name", name))
                .Add(Restrictions.Eq("obsolete", false))
                .List<BaseImageWithCvdCount>();
        }

        /// <inheritdoc/>
        public Policy GetPolicyByName(ISession session, string name)
        {
            // Unlike the group, collection and volume lookups, policy lookup skips obsolete rows.
            // A name shared by an obsolete and a current version resolves to a current one.
            return GetNonObsoleteElementByName<Policy>(session, name);
        }

        /// <summary>
        /// Get non obsolete element by name
        /// </summary>
        /// <typeparam name="T">Type of element</typeparam>
        /// <param name="session">Current NHibernate session</param>
        /// <param name="value">value by which to filter</param>
        /// <returns>found element</returns>
        private static T GetNonObsoleteElementByName<T>(ISession session, string value) where T : class
        {
            // Fixes the property to "name" and forwards the lookup to the non-obsolete helper.
            return GetNonObsoleteElementByUniqueObjectValue<T>(session, "name", value);
        }

        /// <summary>
        /// Gets an element by its name.
        /// </summary>
        /// <typeparam name="T">Defines which element to get according the primary elements as Policy, Collection and Base Image.</typeparam>
        /// <param name="session">The NHibernate session to use. 
        /// Create one at the application level, per user request or even per method, but be sure to close it.</param>
        /// <param name="value">The name of the element to get.</param>
        /// <returns>The desired element.</returns>
        private static T GetElementByName<T>(ISession session, string value) where T : class
        {
            // Fixes the property to "name" and forwards the lookup to the unfiltered helper.
            return GetElementByUniqueObjectValue<T>(session, "name", value);
        }

        /// <summary>
        /// Get element by a unique property value.
        /// </summary>
        /// <typeparam name="T">Type type of element to search in</typeparam>
        /// <param name="session">Current NHibernate session</param>
        /// <param name="propertyName">Name of the property to search in</param>
        /// <param name="value">Value of the desired element to search for</param>
        /// <returns>The desired element</returns>
        private static T GetElementByUniqueObjectValue<T>(ISession session, string propertyName, object value) where T : class
        {
            // The criteria has no ordering. When several rows share the value, which one is
            // returned depends on the database's row order.
            IList foundElements = session.CreateCriteria(typeof(T))
                                       .Add(Restrictions.Eq(propertyName, value))
                                       .List();

            // No match returns null rather than throwing, so every caller of the name lookups must
            // handle null.
            if (foundElements.Count == 0)
            {
                return null;
            }

            // The cast to T cannot fail for rows of the mapped type, because the criteria was
            // built over typeof(T).
            return (T)foundElements[0];
        }
        /// <summary>
        /// Get element by object
        /// </summary>
        /// <typeparam name="T">search for</typeparam>
        /// <param name="session">session</param>
        /// <param name="propertyName">property name to search</param>
        /// <param name="value">search property</param>
        /// <returns></returns>
        private static T GetNonObsoleteElementByUniqueObjectValue<T>(ISession session, string propertyName, object value) where T : class
        {
            // Same as GetElementByUniqueObjectValue, with an obsolete = false restriction added
            // before the property match.
            IList foundElements = session.CreateCriteria(typeof(T))
                                       .Add(Restrictions.Eq("obsolete", false))
                                       .Add(Restrictions.Eq(propertyName, value))
                                       .List();

            // Returns null when no non-obsolete row matches.
            if (foundElements.Count == 0)
            {
                return null;
            }

            // Returns the first non-obsolete match; with duplicates, the database's row order
            // decides which one.
            return (T)foundElements[0];
        }
        /// <summary>
        /// Get non obsolete bi by name
        /// </summary>
        /// <param name="session">session</param>
        /// <param name="name">name</param>
        /// <param name="biId">biid id not to search on</param>
        /// <returns>the bi</returns>
        public BaseImage GetBaseImageByName(ISession session, string name, int biId)
        {
            // Finds a base image that carries the name but belongs to a different biid. Obsolete
            // rows are not excluded here. Example: with biId 5, a row named "x" with biid 5 is
            // skipped and a row named "x" with biid 9 is returned.
            IList foundElements = session.CreateCriteria(typeof(BaseImage))
                                       .Add(Restrictions.Eq("name", name))
                                       .Add(Restrictions.Not(Restrictions.Eq("biid", biId)))
                                       .List();

            // Returns null when no other biid uses the name.
            if (foundElements.Count == 0)
            {
                return null;
            }

            // Returns the first matching base image; with several, the database's row order
            // decides.
            return (BaseImage)foundElements[0];
        }

        /// <inheritdoc/>
        public IList<BaseImageWithCvdCount> GetBiVersionsWithCvds(ISession session, int biId, ImageVersion version)
        {
            // Starts from the shared count-bearing base image criteria and adds the older-version
            // rule as a disjunction of two conjunctions. One matches the same biid with a lower
            // major; the other matches the same biid and major with a lower minor.
            IList<BaseImageWithCvdCount> allBiVersionsWithCvds =
                commonStorageOperations.ListDbBisWithCvdCount(session)
                                              .Add(
                                                  new Disjunction().Add(
                                                                           new Conjunction().Add(
                                                                                                    Restrictions.Eq(
                                                                                                        "biid",
                                                                                                        biId))
                                                                                            .Add(
                                                                                                    Restrictions.Lt(
                                                                                                        "majorVersion",
                                                                                                        version.Major))
                                                                       ).Add(new Conjunction().Add(
                                                                                                      Restrictions.Eq(
                                                                                                          "biid", biId))
                                                                                              .Add(
                                                                                                      Restrictions.
                                                                                                          Eq(
                                                                                                              "majorVersion",
                                                                                                              version
                                                                                                                  .
                                                                                                                  Major))
                                                                                              .Add(
                                                                                                      Restrictions.Lt(
                                                                                                          "minorVersion",
                                                                                                          version.Minor))
                                                                       )
                                                  )
                                              .List<BaseImageWithCvdCount>();

            // return only those with cvds or pending cvds
            return allBiVersionsWithCvds.Where(baseImage => baseImage.CvdsCount + baseImage.PendingCvdsCount > 0).ToList();
        }

        /// <inheritdoc/>
        public BaseImage GetBi(ISession session, string name, ImageVersion version)
        {
            // Matches on name and exact major.minor only; neither biid nor the obsolete flag is
            // checked.
            IList<BaseImage> biCandidates = session.CreateCriteria(typeof(BaseImage))
                    .Add(Restrictions.Eq("name", name))
                    .Add(Restrictions.Eq("majorVersion", version.Major))
                    .Add(Restrictions.Eq("minorVersion", version.Minor))
                    .List<BaseImage>();

            // Returns the first candidate, or null when the list is empty.
            if (biCandidates != null && biCandidates.Count > 0)
            {
                return biCandidates[0];
            }
            return null;
        }

        /// <inheritdoc/>
        public BaseImageWithCvdCount GetBiWithCvdCount(ISession session, int biid, ImageVersion version)
        {
            // Matches biid and exact version and excludes obsolete rows, so at most the current
            // row for that version is expected.
            IList<BaseImageWithCvdCount> biCandidates = session.CreateCriteria(typeof(BaseImageWithCvdCount))
                    .Add(Restrictions.Eq("obsolete", false))
                    .Add(Restrictions.Eq("biid", biid))
                    .Add(Restrictions.Eq("majorVersion", version.Major))
                    .Add(Restrictions.Eq("minorVersion", version.Minor))
                    .List<BaseImageWithCvdCount>();

            // Returns the first candidate, or null when the list is empty.
            if (biCandidates != null && biCandidates.Count > 0)
            {
                return biCandidates[0];
            }
            return null;
        }

        /// <inheritdoc />
        public IList<Pvd> GetPreviousPolicyCvds(ISession session, PolicyIdentifier policyIdentifier)
        {
            // Selects live Pvd rows that have a container and whose policy has the same policyid
            // at an older version. Example: for policy version 2.3, Pvd rows on 1.x, 2.0 and 2.2
            // match, while 2.3 and 3.0 do not. The left join on policy combined with the filter on
            // p.policyid drops Pvd rows with no policy.
            var cvds = session.CreateCriteria(typeof(Pvd))
                              .Add(Restrictions.Eq("pendingRemoval", false))
                              .CreateAlias("container", "c", JoinType.LeftOuterJoin)
                              .Add(Restrictions.IsNotNull("c.id"))
                              .CreateAlias("policy", "p", JoinType.LeftOuterJoin)
                              .Add(Restrictions.Eq("p.policyid", policyIdentifier.ID))
                              .Add(Restrictions.Or(
                                      Restrictions.Lt("p.majorVersion", policyIdentifier.Version.Major),
                                      Restrictions.And(
                                          Restrictions.Eq("p.majorVersion", policyIdentifier.Version.Major),
                                          Restrictions.Lt("p.minorVersion", policyIdentifier.Version.Minor))))
                              .List<Pvd>();
            // The list is fully loaded; an empty list means no Pvd still uses an older version.
            return cvds;
        }

        /// <inheritdoc />
        public IList<PolicyWithCvdCount> GetPolicyVersionsWithCvds(ISession session, int policyId,
            ImageVersion maxVersion)
        {
            // Uses the same older-version disjunction as GetBiVersionsWithCvds, applied to policy
            // versions through the shared count-bearing criteria.
            IList<PolicyWithCvdCount> allPolicyVersionsWithCvds = commonStorageOperations.ListDbPoliciesWithCvdCount(session)
                    .Add(new Disjunction()
                            .Add(new Conjunction()
                                    .Add(Restrictions.Eq("policyid", policyId))
                                    .Add(Restrictions.Lt("majorVersion", maxVersion.Major)))
                            .Add(new Conjunction()
                                    .Add(Restrictions.Eq("policyid", policyId))
                                    .Add(Restrictions.Eq("majorVersion", maxVersion.Major))
                                    .Add(Restrictions.Lt("minorVersion", maxVersion.Minor))))
                    .List<PolicyWithCvdCount>();

            // return only those with cvds
            return allPolicyVersionsWithCvds.Where(policy => policy.CvdsCount > 0).ToList();
        }

        /// <inheritdoc />
        public IQueryResult<SubTransaction> ListSubTransactions(ISession session)
        {
            // Selects every SubTransaction row with no filter.
            ICriteria subTransactionCriteria = session.CreateCriteria(typeof (SubTransaction));

            // All rows are materialised here, so the IQueryable wrapper below queries the
            // in-memory list, not the database.
            var list = subTransactionCriteria.List<SubTransaction>();

            // Wraps the in-memory list as a queryable result.
            return new SimpleQueryResult<SubTransaction>(list.AsQueryable());
        }

        /// <inheritdoc />
        public IQueryResult<SubTransaction> ListCvdSubTransactions(ISession session, PvdId pvdId)
        {
            // Filters on the pvdId column using the numeric Id unwrapped from the PvdId.
            ICriteria subTransactionCriteria = session.CreateCriteria(typeof (SubTransaction))
                                                     .Add(Restrictions.Eq("pvdId", pvdId.Id));

            // The filtered rows are materialised before wrapping, as in ListSubTransactions.
            var list = subTransactionCriteria.List<SubTransaction>();

            // Wraps the in-memory list in the same queryable form as ListSubTransactions.
            return new SimpleQueryResult<SubTransaction>(list.AsQueryable());
        }

        /// <inheritdoc />
        public ICriteria ListSubTransactionsCriteria(ISession session, TransactionId transactionId)
        {
            // Loads the transaction first, so the sub-transaction filter compares against the
            // entity rather than a raw id.
            DataTransaction dataTransaction = session.Get<DataTransaction>(transactionId.Id);
            // An unknown transaction id returns null instead of a criteria, so callers must check
            // for null before adding to or executing the result.
            if (dataTransaction == null)
            {
                // Returning null here also means no query is built for sub-transactions.
                return null;
            }

            // The criteria is returned unexecuted, so callers can page or sort it.
            ICriteria subTransactionCriteria = session.CreateCriteria(typeof (SubTransaction));
            // Filters sub-transactions to those belonging to the loaded transaction entity.
            subTransactionCriteria.Add(Restrictions.Eq("dataTransaction", dataTransaction));

            // Returns the criteria unexecuted.
            return subTransactionCriteria;
        }

        /// <summary>
        /// Same as broker only exclude those id
        /// This method should return all admin groups excluding the passed IDs
        /// </summary>
        /// <param name="session"></param>
        /// <param name="groupIds"></param>
        /// <returns></returns>
        public IQueryResult<DomainGroup> ListAdminGroupsExcludingId(ISession session,
            IList<GroupId> groupIds)
        {
            // The left join on role followed by the equality test on r.name keeps only groups
            // whose role is named "Administrator". Groups with no role are dropped too.
            ICriteria tempCriteria = session.CreateCriteria(typeof(DomainGroup))
                                            .CreateAlias("role", "r", JoinType.LeftOuterJoin);

            // Excludes the listed group ids with a NOT IN over their numeric values, then requires
            // the administrator role.
            IList<DomainGroup> retList = tempCriteria
                .Add(Restrictions.And(Restrictions.Not(Restrictions.In("id", GetGroupIds(groupIds))),
                                      Restrictions.Eq("r.name", "Administrator"))
                    )
                .List<DomainGroup>();

            // The result is already materialised, so further queries on the wrapper run in memory.
            return new SimpleQueryResult<DomainGroup>(retList.AsQueryable());
        }
        /// <summary>
        /// Unwraps each GroupId to its numeric Id for the IN restriction; the order of the input is
        /// kept.
        /// </summary>
        private static int[] GetGroupIds(IEnumerable<GroupId> groupIds)
        {
            // Projects each GroupId to its Id and collects the values into an array.
            return groupIds.Select(x => x.Id).ToArray();
        }

        #endregion

        #region Migration

        /// <summary>
        /// Sets cvds migration flags
        /// </summary>
        /// <param name="pvds">Cvds</param>
        /// <param name="migrationFlags">migration flags</param>
        public void SetCvdsPendingMigration(IEnumerable<Pvd> pvds, AssignBiFlags migrationFlags)
        {
            // Changes only the in-memory ActionFlags of each Pvd. Nothing is saved here, so the
            // changes persist only if the objects are tracked by a session the caller flushes.
            foreach (Pvd pvd in pvds)
            {
                // Both flags are added on every call whatever the Pvd's current state, and flags
                // that are already set are kept.
                pvd.ActionFlags = ActionFlagsUtility.AddFlags(pvd.ActionFlags,
                                                              ActionFlags.BI_Migration,
                                                              ActionFlags.OSVersionUpdate);

                // DownloadOnly is set or cleared on each call, so it always mirrors the current
                // request. A DownloadOnly left over from an earlier assignment is removed when the
                // new request does not ask for it.
                if (migrationFlags.DownloadOnly)
                {
                    // Adds DownloadOnly when the request asks for a download-only assignment.
                    pvd.ActionFlags = ActionFlagsUtility.AddFlags(pvd.ActionFlags, ActionFlags.DownloadOnly);
                }
                else
                {
                    // Clears DownloadOnly when the request does not ask for it.
                    pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags, ActionFlags.DownloadOnly);
                }
            }
        }

        #endregion

        #region Provisioning

        /// <summary>
        /// Sets cvds provisioning flags
        /// </summary>
        /// <param name="pvds">Cvds</param>
        /// <param name="baseImageSize">Size of base image</param>
        /// <param name="migrationFlags">migration flags</param>
        public void SetCvdsPendingProvisioning(IEnumerable<Pvd> pvds, long baseImageSize, AssignBiFlags migrationFlags)
        {
            // Applies provisioning flags to each Pvd in memory; as with migration, persisting them
            // is up to the caller's session.
            foreach (Pvd pvd in pvds)
            {
                // ensure if installing from BM if cvd has enough space on partition
                var defaultNotEnoughDiskSpaceValidationThreshold = 
                        ConfigEnvironment.GetConfigNumericLong("notEnoughDiskSpaceValidationThreshold") * 1048576;

                // The inventory stays null unless the Pvd has a container with characteristics and
                // runs Win8_0. A null inventory makes ShouldRepartition return None, so only such
                // Pvd objects can be marked for repartition.
                MachineInventory mi = null;
                // Casts the stored OS version once so it can be passed to ShouldRepartition.
                var cvdOSVersion = (OSVersion)pvd.OSVersion;
                // Reads the inventory only when every link in the chain is present, so a missing
                // container or characteristics never throws here.
                if (pvd.Container != null && pvd.Container.Characteristics != null && (OSVersion)pvd.OSVersion == OSVersion.Win8_0)
                {
                    // Takes the machine inventory that ShouldRepartition checks for space.
                    mi = pvd.Container.Characteristics.MachineInventory;
                }
                // Adds the first-time update and OS version update flags. It also adds whatever
                // ShouldRepartition returns: Repartition when the space check fails, otherwise
                // None.
                pvd.ActionFlags = ActionFlagsUtility.AddFlags(pvd.ActionFlags,
                    ActionFlags.FirstTime_Update,
                                                              ActionFlags.OSVersionUpdate,
                    ShouldRepartition(mi, cvdOSVersion, baseImageSize, defaultNotEnoughDiskSpaceValidationThreshold));

                // DownloadOnly follows the request here too, being set or cleared on every Pvd.
                if (migrationFlags.DownloadOnly)
                {
                    // Adds DownloadOnly when the request asks for a download-only provisioning.
                    pvd.ActionFlags = ActionFlagsUtility.AddFlags(pvd.ActionFlags, ActionFlags.DownloadOnly);
                }
                else
                {
                    // Clears DownloadOnly when the request does not ask for it.
                    pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags, ActionFlags.DownloadOnly);
                }

                // Logs once per Pvd, so a batch of n Pvd objects produces n identical debug lines.
                logger.DebugFormat("SetCvdsPendingProvisioning DownloadOnly = {0}", migrationFlags.DownloadOnly);
            }
        }

        /// <summary>
        /// Should repartintion
        /// </summary>
        /// <param name="cvdMachineInventory">Cvd inventory</param>
        /// <param name="cvdOSVersion">machine os version</param>
        /// <param name="baseImageSize">Base image size</param>
        /// <param name="threshold">Threshold</param>
        /// <returns>Repartition action flags</returns>
        protected ActionFlags ShouldRepartition(MachineInventory cvdMachineInventory, 
            OSVersion cvdOSVersion, long baseImageSize, long threshold)
        {
            // Repartition is chosen only when the OS is Win8_0, the inventory is present and
            // HasEnoughSpaceOnPartition reports false for this image size and threshold. Any other
            // case falls through to None.
            if (cvdOSVersion == OSVersion.Win8_0 && cvdMachineInventory != null 
                && !HasEnoughSpaceOnPartition(cvdMachineInventory, baseImageSize, threshold))
                return ActionFlags.Repartition;

            // Returns None so AddFlags adds no repartition flag.
            return ActionFlags.None;
        }
        #endregion
        #endregion
    }
}
