/*
 * Gives the management side create, read, update and remove operations on NHibernate-mapped
 * policies, Pvds (called Cvds in method names), containers, base images, groups and events. The
 * methods take an open ISession from the caller and work inside it, so most changes reach the
 * database only when the caller flushes or commits. Policy, container and collection lookups are
 * delegated to the injected ICommonStorageOperations. The Cvd list queries all build on
 * ListCvdsFilteredIncludingArchive, which joins related entities under fixed alias names that
 * later restrictions depend on and hides Pvds marked pendingRemoval. New base image and policy ids
 * are the current maximum plus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Database.DataTypes;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using NHibernate;
using NHibernate.Transform;
using NHibernate.Criterion;
using NHibernate.Type;
using Ralsalia.Management.Common;
using System.Collections;
using Ralsalia.Common.SerializedObjects;
using NHibernate.SqlCommand;
using Ralsalia.Common.Events;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// this clas provides the API which lets the management inserts, fetches and delete itmes from the server database layer.
    /// This class does not validates data so there may be a situation the the persistance state will be inconsistant.
    /// </summary>
    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        /// <summary>
        /// Shared by all instances; it is used here only to trace upload counter changes.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementStorageOperations));
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly IFilterObjectsCreator filterObjectsCreator;

        public ManagementStorageOperations(ICommonStorageOperations commonStorageOperations, IFilterObjectsCreator filterObjectsCreator)
        {
            this.commonStorageOperations = commonStorageOperations;
            this.filterObjectsCreator = filterObjectsCreator;
        }

        /// <summary>
        /// The policy lookup runs before the Pvd is used, so a missing policy raises
        /// StorageException with ASSIGN_POLICY_FAILED / POLICY_DOESNT_EXIST. includeObsulete
        /// decides whether an obsolete policy may still be assigned.
        /// </summary>
        public void SetPolicy(NHibernate.ISession session, PvdId pvdId, PolicyIdentifier policyIdentifier, 
            bool includeObsulete)
        {
            Pvd queriedPvd = session.Get<Pvd>(pvdId.Id);

            var policy = commonStorageOperations.GetPolicyByIdentifier(session, policyIdentifier, includeObsulete);

            if (policy == null)
            {
                throw new StorageException(ServerEventMajorCode.ASSIGN_POLICY_FAILED, ServerEventMinorCode.POLICY_DOESNT_EXIST,
                    policyIdentifier);
            }

            SetPolicy(session, new List<Pvd> {queriedPvd}, policy);
        }

        /// <summary>
        /// Sets PolicyId on every given Pvd with one raw SQL UPDATE per id set handed to the
        /// callback. The update bypasses the session, so Pvd objects already loaded in this session
        /// keep their old Policy in memory until they are reloaded.
        /// </summary>
        public void SetPolicy(NHibernate.ISession session, IList<Pvd> pvds,
            Policy policy)
        {
            // The helper gets the Pvds, a selector mapping each one to its numeric id, and a
            // callback that receives those ids with the session. The callback returns an empty
            // list because the update produces no rows to collect.
            RunLogicalInOperatorQuery(session, pvds,
                                    (pvd => pvd.PvdId.Id),
                                    ((pvdIdsToUpdate, s) => {
                                            NHibernate.IQuery query =
                                            session.CreateSQLQuery("UPDATE Pvd SET PolicyId=:policyId WHERE ID IN (:pvdIds)");
                                                query.SetInt32("policyId", policy.ID);
                                                query.SetParameterList("pvdIds", pvdIdsToUpdate.ToList());
                                                query.ExecuteUpdate();
                                                return new List<PvdId>();
                                            }));
        }
        public IList<Policy> GetPolicies(NHibernate.ISession session)
        {
            return commonStorageOperations.ListDbPolicies(session).List<Policy>();
        }

        /// <summary>
        /// Identifiers with no matching non-obsolete policy are skipped silently, so the result can
        /// be shorter than the input. For example, three identifiers with one unknown give two
        /// policies.
        /// </summary>
        public IList<Policy> GetPolicies(NHibernate.ISession session, IList<PolicyIdentifier> policyIdentifiers)
        {
            IList<Policy> returnedList = new List<Policy>(policyIdentifiers.Count);
            foreach (PolicyIdentifier identifier in policyIdentifiers)
            {
                Policy policyByIdentifier = commonStorageOperations.GetPolicyByIdentifier(session, identifier, false);
                if (policyByIdentifier != null)
                {
                    returnedList.Add(policyByIdentifier);
                }
            }
            return returnedList;
        }

        /// <summary>
        /// No ordering is set, so the factory version comes from whichever Policy row the database
        /// returns first. It is returned as major with minor 0, or ImageVersion.ZeroVersion when no
        /// policy exists.
        /// </summary>
        public ImageVersion GetFactoryPolicyVersion(NHibernate.ISession session)
        {
            IList<Policy> list = session.CreateCriteria(typeof(Policy)).SetMaxResults(1).List<Policy>();
            if (list.Count == 0)
            {
                return ImageVersion.ZeroVersion;
            }

            Policy policy = list[0];
            return new ImageVersion(policy.FactoryVersion, 0);
        }

        /// <summary>
        /// session.Load returns a proxy without querying. An unknown id fails only when
        /// Characteristics is read and the proxy is initialised; GetContainerAgentInfo below
        /// behaves the same way.
        /// </summary>
        public ContainerCharacteristics GetContainerCharacteristics(NHibernate.ISession session, ContainerId containerId)
        {
            Container container = session.Load<Container>(containerId.Id);
            return container.Characteristics;
        }

        public AgentInformation GetContainerAgentInfo(NHibernate.ISession session, ContainerId containerId)
        {
            Container container = session.Load<Container>(containerId.Id);
            return container.AgentInfo;
        }

        public Container GetContainer(NHibernate.ISession session, ContainerId containerId)
        {
            return commonStorageOperations.GetContainer(session, containerId);
        }

        /// <summary>
        /// Returns the containers of the given ids that have at least one Pvd not pending removal.
        /// Containers without such a Pvd are left out, and a container with several Pvds is added
        /// once per Pvd.
        /// </summary>
        public IList<Container> GetContainersWithCvds(NHibernate.ISession session, IList<ContainerId> containerIds)
        {
            return RunLogicalInOperatorQuery(session, containerIds, 
                    (x => x.Id), ((ids, s) => {
                                ICriteria query =
                                    session.CreateCriteria(typeof(Pvd))
                                           .Add(Restrictions.Eq("pendingRemoval", false));
                                // The alias is an inner join, so the container.id IN restriction
                                // only matches Pvds that have a container.
                                query.CreateAlias("container", "container");
                                query.Add(Restrictions.InG("container.id", ids));
                                IList cvds = query.List();
                                IList<Container> containers = new List<Container>();
                                foreach (Pvd cvd in cvds)
                                {
                                    if (cvd.Container != null)
                                    {
                                    containers.Add(cvd.Container);
                                }
                                }
                                return containers;
                            }));
            
        }

        /// <summary>
        /// The policy is looked up excluding obsolete versions before counting Pvds that reference
        /// it.
        /// </summary>
        public int CountPolicyCvds(NHibernate.ISession session, PolicyIdentifier policyIdentifier)
        {
            Policy policy = commonStorageOperations.GetPolicyByIdentifier(session, policyIdentifier, false);
            return CountPolicyCvds(session, policy);
        }

        public int CountPolicyCvds(NHibernate.ISession session, Policy policy)
        {
            // The count uses the base query, so Pvds pending removal are excluded. The long from
            // Count is narrowed to int.
            return (int) Count(ListCvdsFilteredIncludingArchive(session).Add(Restrictions.Eq("policy", policy)));
        }


        public int CountBiCvds(NHibernate.ISession session, BaseImage baseImage)
        {
            // Counts Pvds whose current base image is the given one; CountBiPendingCvds below
            // counts those waiting to move to it.
            ICriteria criteria = ListCvdsFilteredIncludingArchive(session).Add(Restrictions.Eq("actualBaseImage", baseImage));

            return (int) Count(criteria);
        }

        public int CountBiPendingCvds(NHibernate.ISession session, BaseImage baseImage)
        {
            ICriteria criteria = ListCvdsFilteredIncludingArchive(session).Add(Restrictions.Eq("pendingBaseImage", baseImage));

            return (int)Count(criteria);
        }

        /// <summary>
        /// if container is null then the Pvd is unassigned with no container
        /// </summary>
        /// <param name="actionFlags">policy of (re/up)load</param>
        public Pvd CreateCvd(NHibernate.ISession session, Policy policy, Container container, bool isReferenceCvd, ActionFlags actionFlags,
            Volume volume)
        {
            // A Pvd without a container gets an empty name, otherwise the container's machine
            // name. UploadCounter always starts at 0.
            string name = (container == null) ? string.Empty : container.MachineName;
            Pvd pvd = new Pvd
            {
                    Policy = policy,
                    UploadCounter = 0,
                    Reference = isReferenceCvd,
                    Volume = volume,
                    Name = name,
                    ActionFlags = actionFlags,
            };
            // The Pvd is saved first so that it is already a persistent entity when it is linked
            // to the container.
            session.Save(pvd);
            if (container != null)
            {
                AssignContainer(container, pvd);
                FillInitialCvdInfo(container, pvd);
            }

            return pvd;
        }

        /// <summary>
        /// Like CreateCvd, but it also records pending layers and creates assignment rows. The
        /// container may be null and is then passed as null to CreateAssignment.
        /// </summary>
        public Pvd CreateCvdWithBiAndLayers(NHibernate.ISession session, BaseImage baseImage, 
            IList<BaseImage> layers, Policy policy, bool isReferenceCvd, ActionFlags actionFlags,
            Volume volume, Task task, Container container, bool waitForBiClone)
        {
            string name = (container == null) ? string.Empty : container.MachineName;
            Pvd pvd = new Pvd
            {
                Policy = policy,
                UploadCounter = 0,
                Reference = isReferenceCvd,
                Volume = volume,
                Name = name,
                ActionFlags = actionFlags,
            };

            session.Save(pvd);

            commonStorageOperations.SetCvdInitialPendingLayers(session, pvd, baseImage, layers);
            // When waitForBiClone is true, every assignment created here starts as PendingBiCopy
            // instead of Pending.
            AssignmentStatus status = waitForBiClone ? AssignmentStatus.PendingBiCopy : AssignmentStatus.Pending;
            // The base image gets one AssignBaseLayer assignment, then each entry of layers gets a
            // BaseLayer assignment with the same task and status. For example, one base image and
            // two layers give three assignments.
            CreateAssignment(session, pvd, container, baseImage, task, status, AssignmentType.AssignBaseLayer);
            foreach (BaseImage layer in StaticUtils.Iterate(layers))
            {
                CreateAssignment(session, pvd, container, layer, task, status, AssignmentType.BaseLayer);
            }

            if (container != null)
            {
                AssignContainer(container, pvd);
                FillInitialCvdInfo(container, pvd);
            }

            return pvd;
        }

        public int CountContainers(NHibernate.ISession session, ContainerType containerType)
        {
            ICriteria query = commonStorageOperations.ListDbContainers(session, containerType);
            return (int) Count(query);
        }


        /// <summary>
        /// Takes no session; it changes tracked entities, and the new value is persisted only
        /// through the session that loaded them.
        /// </summary>
        public void UpdatePvdUploadCounterToZeroPercent(IList<Container> containers)
        {
            foreach (Container container in containers)
            {
                // Only a resumed container whose Pvd counter is exactly 0 is moved to 1. Counters
                // already above 0, paused containers and containers without a Pvd are left
                // unchanged.
                if (container.Pvd != null &&
                    container.Pvd.UploadCounter == 0 &&
                    container.State == ContainerMode.Resumed)
                {
                    logger.TraceFormat("Setting to 1 the upload-counter for Cvd {0}", container.Pvd.PvdId);
                    container.Pvd.UploadCounter = 1;
                }
            }
        }

        #region ICollection Members

        public Collection GetCollection(NHibernate.ISession session, CollectionId collectionId)
        {
            return commonStorageOperations.GetCollection(session, collectionId);
        }

        #endregion

        /// <summary>
        /// Adds a left join to the container's branch reflector. It relies on the "container" alias
        /// created by ListCvdsFilteredIncludingArchive, so the call order of these builders
        /// matters.
        /// </summary>
        public ICriteria ListCvdsFiltered(NHibernate.ISession session)
        {
            return ListCvdsFilteredIncludingArchive(session)
                .CreateAlias("container.branchReflector", "containerBranchReflector", JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// The inner join keeps only Pvds that have an app layer with this layer_id and status. A
        /// Pvd without such a layer is dropped.
        /// </summary>
        public ICriteria ListCvdsFilteredWithAppLayer(NHibernate.ISession session,int biId, LayerStatus layerStatus)
        {
            return ListCvdsFiltered(session)
                .CreateAlias("AppLayers", "baseImage", JoinType.InnerJoin)
                .Add(Restrictions.Eq("baseImage.layerStatus", (int)layerStatus))
                .Add(Restrictions.Eq("baseImage.layer_id", biId));
        }

        /// <summary>
        /// The status condition sits in the left join itself, so Pvds without a matching layer are
        /// still returned. DistinctRootEntityResultTransformer collapses the repeated Pvd rows that
        /// the join produces when a Pvd has several layers.
        /// </summary>
        public ICriteria ListCvdsFilteredWithAppLayer(NHibernate.ISession session, LayerStatus layerStatus)
        {
            return ListCvdsFiltered(session)
                .CreateAlias("AppLayers", "baseImage", JoinType.LeftOuterJoin, Restrictions.Eq("baseImage.layerStatus", (int)layerStatus))
                .SetResultTransformer(new DistinctRootEntityResultTransformer()); ;
        }



        /// <summary>
        /// Enforced filters on the current base image id and Pending on the pending one. Any other
        /// status returns null, so callers must check the result before adding restrictions.
        /// </summary>
        public ICriteria ListCvdsFilteredWithBaseLayer(NHibernate.ISession session,int biId, LayerStatus layerStatus)
        {
            if (layerStatus == LayerStatus.Enforced)
            {
                return ListCvdsFiltered(session)
                    .Add(Restrictions.Eq("actualBaseImageID", biId));
            }
            else if (layerStatus == LayerStatus.Pending)
            {
                return ListCvdsFiltered(session)
                    .Add(Restrictions.Eq("pendingBaseImageID", biId));
            }
            
            return null;            
        }

        /// <summary>
        /// Returns one CvdWithOneUserDto per (Pvd, user) pair, with properties filled by alias
        /// name. Because of the left join, a Pvd with no users still appears once with a null
        /// UserProfileId. Pvds without a container are excluded.
        /// </summary>
        public ICriteria ListCvdsFilteredWithUserProfiles(NHibernate.ISession session)
        {
            var pvdIdProjection = Projections.ProjectionList().Add(Projections.Id(), "CvdId")
                .Add(Projections.Alias(Projections.Property("user.id"), "UserProfileId"));
            return ListCvdsFiltered(session)
                .CreateAlias("Users", "user", JoinType.LeftOuterJoin)
                .Add(Restrictions.IsNotNull("container.id"))
                .SetProjection(pvdIdProjection)
                .SetResultTransformer(Transformers.AliasToBean<CvdWithOneUserDto>());
        }

        /// <summary>
        /// The base of the Cvd list queries. All joins are left outer, so Pvds with no policy,
        /// container, base image or volume are kept, and the alias names let callers restrict on
        /// joined properties such as "container.id".
        /// </summary>
        public ICriteria ListCvdsFilteredIncludingArchive(NHibernate.ISession session)
        {
            return session.CreateCriteria(typeof(Pvd))
                .CreateAlias("policy", "policy", JoinType.LeftOuterJoin)
                .CreateAlias("container", "container", JoinType.LeftOuterJoin)
                .CreateAlias("pendingBaseImage", "pendingBaseImage", JoinType.LeftOuterJoin)
                .CreateAlias("actualBaseImage", "actualBaseImage", JoinType.LeftOuterJoin)
                .CreateAlias("volume", "volume", JoinType.LeftOuterJoin)
                .Add(Restrictions.Eq("pendingRemoval", false)); //don't return Cvds that have been completely removed by GCVD
        }
        /// <summary>
        /// Left joins each related entity under its own name so callers can filter on them without
        /// dropping instances whose link is null.
        /// </summary>
        public ICriteria ListRvmInstancesFiltered(NHibernate.ISession session)
        {
            return session.CreateCriteria(typeof(RvmInstanceView))
                .CreateAlias("sourceVm", "sourceVm", JoinType.LeftOuterJoin)
                .CreateAlias("user", "user", JoinType.LeftOuterJoin)
                .CreateAlias("baseImage", "baseImage", JoinType.LeftOuterJoin)
                .CreateAlias("restriction", "restriction", JoinType.LeftOuterJoin)
                .CreateAlias("uploadPolicy", "uploadPolicy", JoinType.LeftOuterJoin);
        }

        /// <summary>
        /// Keeps only Pvds that have a container and belong to the given collection. The inner join
        /// drops Pvds in no collection.
        /// </summary>
        public ICriteria ListCollectionCvdsFiltered(NHibernate.ISession session, CollectionId collectionId)
        {
            return ListCvdsFiltered(session)
                .Add(Restrictions.IsNotNull("container.id"))
                .CreateAlias("Collections", "collection", JoinType.InnerJoin)
                .Add(Restrictions.Eq("collection.id", collectionId.Id));
        }

        /// <summary>
        /// adds base image to the database. 
        /// WARNING: Since now that the base image identification is the biid column in the database we have to make sure that 
        /// when adding a base image which is a new version of an existing base image that we will pass a correct biid parameter.
        /// </summary>
        /// <param name="session">session to work on</param>
        /// <param name="bi">base image to be added. the biid of the bi parameter is the one that will be used in the database.
        /// the internal ID will be re-written to the database put will be forgotten. use the returned base image
        /// to identify the base image in the database</param>
        /// <param name="licenseKeys">license keys to add for this base image. can be null.</param>
        /// <returns>the baseimage itself. same as sent but updated id.</returns>
        public BaseImage AddBaseImage(NHibernate.ISession session, BaseImage bi, 
            IList<LicenseKey> licenseKeys)
        {
            // Flush writes the base image row before the license keys are saved with bi.ID as
            // their BiId. A null licenseKeys list simply adds no keys.
            session.Save(bi);
            session.Flush();

            if (licenseKeys != null)
            {
                foreach (LicenseKey lk in licenseKeys)
                {
                    lk.BiId = bi.ID;
                    session.Save(lk);
                }
            }
            return bi;
        }

        /// <summary>
        /// updates base image name and description for all versions of the base image specified
        /// </summary>
        /// <param name="session">session to work on</param>
        /// <param name="biIdentifier">base image id and version (version may be ignored)</param>
        /// <param name="name">new name or null for no update</param>
        /// <param name="description">new description or null for no update</param>
        public void UpdateBaseImageInfoForAllVersions(NHibernate.ISession session, ImageIdentifier biIdentifier, 
            string name, string description)
        {
            // Loads every non-obsolete row that shares the biid, one per version. The edits below
            // are tracked by the session and written when it flushes.
            ICriteria criteria = session.CreateCriteria(typeof(BaseImage));
            criteria.Add(Restrictions.Eq("biid", biIdentifier.ID)).Add(Restrictions.Eq("obsolete", false));
            IList<BaseImage> list = criteria.List<BaseImage>();
            foreach (BaseImage oldBaseImage in list)
            {
                UpdateBaseImageInfo(biIdentifier, oldBaseImage, name, description);
            }
        }

        /// <summary>
        /// A null or empty name leaves the name unchanged, but an empty description is applied. The
        /// description changes only on the version equal to biIdentifier.Version. For example, with
        /// versions 1 and 2 and identifier version 2, both get the new name and only version 2 gets
        /// the description.
        /// </summary>
        private static void UpdateBaseImageInfo(
            ImageIdentifier biIdentifier, BaseImage bi, string name, string description)
        {
            bool updateName = !String.IsNullOrEmpty(name);
            bool updateDescription = (description != null);
            
            if (updateName)
            {
                bi.Name = name;
            }

            if (updateDescription && bi.GetVersion() == biIdentifier.Version)
            {
                bi.Description = description;
            }
        }

        /// <summary>
        /// Max over an empty table yields a single null row, so the first base image gets 1. If the
        /// largest biid is 7, the next is 8.
        /// </summary>
        public int GetNextBaseImageId(NHibernate.ISession session)
        {
            ICriteria query = session.CreateCriteria(typeof(BaseImage));
            query.SetProjection(Projections.Max("biid"));
            IList list = query.List();
            if (list[0] == null)
            {
                return 1;
            }
            else
            {
                return (int)list[0] + 1;
            }
        }

        /// <summary>
        /// Convenience overload: it keeps only the major part of factoryVersion, stamps the current
        /// UTC time, allows uploads and starts at version 1.0.
        /// </summary>
        public PolicyIdentifier AddPolicy(NHibernate.ISession session, string name, string description, string path, 
            ImageVersion factoryVersion, byte[] image, byte[] mergedImage)
        {
            return AddPolicy(session, name, description, path, factoryVersion.Major, DateTime.UtcNow, false, image, mergedImage, 1, 0);
        }

        public PolicyIdentifier AddPolicy(NHibernate.ISession session, string name, string description, string path,
            int factoryVersion, DateTime creationDate, bool noUploads, byte[] image, byte[] mergedImage, int major, int minor)
        {
            // The new policy id is the highest existing policyid plus one, computed before the
            // insert.
            int policyId = GetNextPolicyId(session);
            Policy policy = new Policy()
            {
                PolicyId = policyId,
                FactoryVersion = factoryVersion,
                MajorVersion = major,
                MinorVersion = minor,
                Name = name,
                Path = path,
                Description = description,
                CreationDate = creationDate,
                Image = image,
                MergedImage = mergedImage,
                NoUploads = noUploads,
            };
            session.Save(policy);
            // Flush writes the row immediately, before the identifier is built from the saved
            // policy.
            session.Flush();
            
            return policy.GetPolicyIdentifier();
        }

        /// <summary>
        /// Adds another row under the same policy id with the versions taken from policyIdentifier.
        /// Name and description are copied from the existing policy found by id alone, excluding
        /// obsolete versions. Returns null when no such policy exists. Unlike AddPolicy, it does
        /// not flush.
        /// </summary>
        public PolicyIdentifier CreateNewPolicyVersion(NHibernate.ISession session, PolicyIdentifier policyIdentifier, string path,
            bool noUploads, byte[] image, byte[] mergedImage)
        {
            Policy oldPolicies = commonStorageOperations.GetPolicyByIdentifier(session, new PolicyIdentifier(policyIdentifier.ID), false);
            if (oldPolicies == null)
            {
                return null;
            }
            Policy policy = new Policy
            {
                PolicyId = policyIdentifier.ID,
                FactoryVersion = policyIdentifier.FactoryVersion.Major,
                MajorVersion = policyIdentifier.Version.Major,
                MinorVersion = policyIdentifier.Version.Minor,
                Name = oldPolicies.Name,
                Path = path,
                Description = oldPolicies.Description,
                CreationDate = DateTime.UtcNow,
                Image = image,
                MergedImage = mergedImage,
                NoUploads = noUploads
            };
            session.Save(policy);
            return policy.GetPolicyIdentifier();
        }

        /// <summary>
        /// Same max-plus-one scheme as GetNextBaseImageId: no policies gives 1, and a largest
        /// policyid of 4 gives 5.
        /// </summary>
        private static int GetNextPolicyId(NHibernate.ISession session)
        {
            ICriteria query = session.CreateCriteria(typeof(Policy));
            query.SetProjection(Projections.Max("policyid"));
            IList list = query.List();
            if (list[0] == null)
            {
                return 1;
            }
            else
            {
                return (int) list[0] + 1;
            }
        }

        /// <summary>
        /// remove the policy from the system. changes policy name to make it possible to enter new policy with the same name
        /// </summary>
        public void RemovePolicy(NHibernate.ISession session, PolicyIdentifier policyIdentifier)
        {
            // The policy is marked obsolete rather than deleted. Both the renamed name and the
            // Obsolete flag are persisted through session change tracking.
            Policy policy = commonStorageOperations.GetPolicyByIdentifier(session, policyIdentifier, false);
            // change name
            UpdatePolicyInfo(policyIdentifier, policy, policy.Name + ManagementStrings.GetRemovedNamePostfix(), 
                policy.Description);
            // mark as obsolete
            policy.Obsolete = true;
        }

        public GroupId AddGroup(NHibernate.ISession session, DomainGroup domainGroup)
        {
            // Load returns a Role proxy without querying, which is enough to set the foreign key.
            // A fresh DomainGroup is saved with only the name and role, so other fields of the
            // argument are not copied.
            Role role = session.Load<Role>(domainGroup.RoleId.Id);
            DomainGroup group = new DomainGroup
            {
                    Name = domainGroup.Name,
                    Role = role
            };
            session.Save(group);
            return group.GroupId;
        }

        public bool RemoveGroup(NHibernate.ISession session, IList<GroupId> groupIds)
        {
            foreach (GroupId groupId in groupIds)
            {
                // Deletion stops at the first unknown id with REMOVE_GROUP_FAILED /
                // GROUP_NOT_FOUND. Groups earlier in the list have already been passed to Delete
                // in this session, so whether they are kept depends on the caller's transaction.
                DomainGroup domainGroup = session.Get<DomainGroup>(groupId.Id);
                if (domainGroup == null)
                {
                    throw new StorageException(ServerEventMajorCode.REMOVE_GROUP_FAILED, ServerEventMinorCode.GROUP_NOT_FOUND,
                        groupId);
                }
                session.Delete(domainGroup);
            }
            // Returns true whenever no exception was thrown, including for an empty list.
            return true;
        }

        public void AckEvents(NHibernate.ISession session, IList<EventId> eventIds, bool ack)
        {
            foreach (EventId eventId in eventIds)
            {
                // Unknown event ids are ignored. Found events get the ack flag, which is persisted
                // when the session flushes.
                Event eventObj = session.Get<Event>(eventId.Id);
                if (eventObj != null)
                {
                    eventObj.Ack = ack;
                }
            }
        }
    }
}
