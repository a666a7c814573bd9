/*
 * Reads and writes management-side records through an NHibernate ISession supplied by the caller:
 * assignments of base images to CVDs (Pvd entities), BI rules entries, roles and permissions,
 * policies, collections, container-to-CVD links, server config keys and containers with their
 * related rows. Most writes only call Save, Update or Delete on that session, so flushing and
 * committing stay with the caller. Several methods only set entity properties and persist nothing
 * themselves. Lookups that need shared logic go through commonStorageOperations, and CVD queries
 * go through one criteria builder driven by CvdsQueryParams flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Database
{
    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        /// <summary>
        /// Returns false when there is no fixed-drive data or no C: drive, which the log treats as
        /// needing repartitioning. Otherwise it compares the drive's total size, not its free
        /// space, against the image size plus threshold.
        /// </summary>
        private bool HasEnoughSpaceOnPartition(MachineInventory cvdMachineInventory, long baseImageSize, long threshold)
        {
            if (cvdMachineInventory.FixedDrives == null)
            {
                logger.TraceFormat("No FixedDrives information found, Marking the action for repartitioning");
                return false;
            }

            // ToLower makes the match case-insensitive, but the name must be exactly the drive
            // letter, colon and backslash.
            var cWindosDrive = cvdMachineInventory.FixedDrives.FirstOrDefault(x => x.Name.ToLower().Equals("c:\\"));
            if (cWindosDrive == null)
            {
                logger.TraceFormat("No DriveInformation information found, Marking the action for repartitioning");
                return false;
            }

            logger.TraceFormat("Check if disk has enough space on partition: Device Total Size: {0}, BI Total Bytes: {1}, Threshold: {2}", cWindosDrive.Totalsize, baseImageSize, threshold);

            // The comparison is strict: with a total of 100, an image of 80 and a threshold of 20,
            // 100 > 100 is false.
            return cWindosDrive.Totalsize > baseImageSize + threshold;
        }

        /// <summary>
        /// Overwrites the CVD's serialized domain info only when the flags do not ask to keep it.
        /// Nothing is saved here.
        /// </summary>
        public void ResetCvdsDomainInfoForRebase(Pvd pvd, string domainInfo, 
            AssignBiFlags assignBiFlags)
        {
            if (!assignBiFlags.KeepDomainInfo) 
                pvd.DomainInfo = domainInfo;
        }


        /// <summary>
        /// For each CVD and requested DomainInfo pair, builds a completed DomainInfo and stores it
        /// on the CVD as an XML string. The method itself issues no Save or Update.
        /// </summary>
        public void ResetCvdsDomainInfoForMultiCvdAction(ISession session,
            IList<KeyValuePair<Pvd, DomainInfo>> migrationPairs,
            AssignBiFlags assignBiFlags)
        {
            logger.TraceFormat("Resetting domain info: {0} CVDs, Flags: {1}",
                migrationPairs.Count, assignBiFlags);
            // The count is logged before this return, so the trace shows it even when domain info
            // is kept.
            if (assignBiFlags.KeepDomainInfo) return;

            foreach (var migrationPair in migrationPairs)
            {
                var pvd = migrationPair.Key;
                var domainInfo = migrationPair.Value;
                
                // The empty default is never used, because when domainInfo.OU is set the ?? below
                // takes it. It matters only when OU is null and is then replaced from the AD group
                // lookup.
                string ou = "";
                if (domainInfo.OU == null)
                {
                    // Requires pvd.Container to be non-null. Only the first AD group's full OU is
                    // used, and with no groups the OU stays null.
                    var adList = ListDeviceADGroups(session, pvd.Container.ContainerId);
                    if (adList != null && adList.Count > 0)
                        ou = adList[0].FullOrganizationalUnit;
                    else ou = null;
                }

                var defaultDomainInfo = new DomainInfo
                {
                    MachineName = string.IsNullOrEmpty(domainInfo.MachineName) ? pvd.Name : domainInfo.MachineName,
                    DomainMember = domainInfo.DomainMember,
                    DomainName = domainInfo.DomainName,
                    OU = domainInfo.OU ?? ou,
                    Password = domainInfo.Password,
                    User = domainInfo.User,
                    IsInOfflineDomainJoinMode = domainInfo.IsInOfflineDomainJoinMode
                };

                logger.TraceFormat("Setting CVD {0}, Flags: {1}, with following DomainInfo: {2}",
                    pvd.PvdId, assignBiFlags, defaultDomainInfo);
                pvd.DomainInfo = XmlUtils.XmlSerializeObjectToString(defaultDomainInfo);
            }
        }

        /// <summary>
        /// Returns null without cancelling anything if the task, image or CVD is missing. Otherwise
        /// it cancels this CVD's earlier assignments for the same layer type first, so the new one
        /// is not left beside them. The assignment type is derived from the image and the task
        /// name.
        /// </summary>
        public Assignment CreateAssignmentAndCancelPrevious(ISession session, Pvd pvd, BaseImage baseImage, Task task, AssignmentStatus status)
        {
            if (task == null || baseImage == null || pvd == null)
            {
                return null;
            }
            
            commonStorageOperations.CancelPreviousAssignments(session, new List<Pvd> { pvd }, baseImage.LayerType);

            return CreateAssignment(session, pvd, baseImage, task, status, BiAssignmentUtils.CalcAssignmentType(baseImage,
                                                                                                                task.Name));
        }
        
        /// <summary>
        /// Reads pvd.Container before the null checks in the overload it calls, so pvd must not be
        /// null here.
        /// </summary>
        public Assignment CreateAssignment(ISession session, Pvd pvd, BaseImage baseImage, Task task,
                                           AssignmentStatus status, AssignmentType type)
        {
            return CreateAssignment(session, pvd, pvd.Container, baseImage, task, status, type);
        }

        public Assignment CreateAssignment(ISession session, Pvd pvd, Container container, BaseImage baseImage, Task task, 
            AssignmentStatus status, AssignmentType type)
        {
            // Any null argument makes the method return null and save nothing.
            if (task == null || baseImage == null || pvd == null)
            {
                return null;
            }

            DateTime? endTime = null;

            // Only a Done assignment gets an end time, and that time is the task's start time.
            // Every other status leaves EndTime null.
            if (status == AssignmentStatus.Done)
            {
                endTime = new DateTime?(task.StartTime);
            }

            var assignment = new Assignment
                {
                    Pvd = pvd,
                    BaseImage = baseImage,
                    EndTime = endTime,
                    Obsolete = false,
                    Status = (int)status,
                    Task = task,
                    Container = container,
                    Type = (int)type
                };

            // Save registers the new row with the session. The insert takes effect when the
            // caller's session flushes.
            session.Save(assignment);

            return assignment;
        }

        /// <summary>
        /// Inner-joins the task and filters on its id. Obsolete assignments are not excluded.
        /// </summary>
        public IList<Assignment> GetTaskAssignments(ISession session, TaskId taskId)
        {
            ICriteria c = session.CreateCriteria(typeof(Assignment))
                .CreateAlias("task", "task")
                .Add(Restrictions.Eq("task.id", taskId.Id));
            return c.List<Assignment>();
        }

        /// <summary>
        /// For the given CVDs that have a container and appear in an AssignBiV2Task work item,
        /// resumes the container and clears the pending BI rules id. CVDs without such a work item
        /// are left untouched.
        /// </summary>
        public void CancelTestBiRules(ISession session, IList<Pvd> pvds)
        {
            IList<PvdId> pvdIds = new List<PvdId>();
            IDictionary<PvdId, Pvd> pvdMap = new Dictionary<PvdId, Pvd>();
            foreach (var pvd in pvds)
            {
                pvdIds.Add(pvd.PvdId);
                // Dictionary.Add throws on a repeated PvdId, so the input CVDs must be distinct.
                pvdMap.Add(pvd.PvdId, pvd);
            }
            
            var workItems = commonStorageOperations.GetTasksForCvds(session, pvds, new[] {WorkTasks.AssignBiV2Task});
            IDictionary<PvdId, WorkQueueEntity> cvdToWorkItem = new Dictionary<PvdId, WorkQueueEntity>(workItems.Count);

            foreach (var workItem in workItems)
            {
                foreach (var pvd in workItem.Pvds)
                {
                    // Keeps only the first work item per CVD. The map is later used just as a
                    // membership check.
                    if (pvdMap.ContainsKey(pvd.PvdId) && !cvdToWorkItem.ContainsKey(pvd.PvdId))
                    {
                        cvdToWorkItem.Add(pvd.PvdId, workItem);
                    }
                }
            }

            foreach (var pvd in pvds)
            {
                if (pvd.Container == null || !cvdToWorkItem.ContainsKey(pvd.PvdId)) continue;

                // Container state and the pending rules id change together, and both entities are
                // updated in the session.
                pvd.Container.State = ContainerMode.Resumed;
                pvd.PendingBiRulesId = null;

                session.Update(pvd);
                session.Update(pvd.Container);
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when no non-obsolete entry has this name. Callers
        /// must check for null.
        /// </summary>
        public IList<BiRulesDetails> GetBiRulesDetailsByName(ISession session, string name)
        {
            IList<BiRulesDetails> detailsList =
                session.CreateCriteria(typeof (BiRulesDetails))
                       .Add(Restrictions.Eq("name", name))
                       .Add(!Restrictions.Eq("obsolete", true))
                       .List<BiRulesDetails>();

            if (detailsList.Count == 0)
                return null;
            return detailsList;
        }

        /// <summary>
        /// Creates a new entry stamped with the current UTC time and saves it to the session.
        /// Obsolete is not set here.
        /// </summary>
        public BiRulesDetails AddBiRulesDetails(ISession session, String name, string description, string path,
                                                BiRulesStatus status, byte[] image)
        {
            var biRulesDetails = new BiRulesDetails
                {
                    Name = name,
                    Path = path,
                    Description = description,
                    Status = status,
                    CreationDate = DateTime.UtcNow,
                    Image = image
                };

            session.Save(biRulesDetails);
            return biRulesDetails;
        }


        /// <summary>
        /// Soft delete: the row stays and is only flagged obsolete, which GetBiRulesDetailsByName
        /// then filters out.
        /// </summary>
        public void RemoveBiRulesDetails(ISession session, BiRulesDetails biRulesDetails)
        {
            biRulesDetails.Obsolete = true;
            session.Save(biRulesDetails);
        }


        /// <summary>
        /// Returns the first Default-status entry with no ordering and no obsolete filter. If
        /// several are marked Default, which one comes back is not fixed.
        /// </summary>
        public BiRulesDetails GetDefaultBiRulesDetails(ISession session)
        {
            var detailsList =
                session.CreateCriteria(typeof(BiRulesDetails))
                       .Add(Restrictions.Eq("status", BiRulesStatus.Default))
                       .List<BiRulesDetails>();

            return detailsList.Count == 0 ? null : detailsList[0];
        }

        /// <summary>
        /// Does nothing when the id matches no entry, so the current default keeps its status.
        /// </summary>
        public void SetDefaultBiRulesDetails(ISession session, BIRulesId biRulesId)
        {
            var biRulesDetails = commonStorageOperations.GetBiRulesDetails(session, biRulesId, false);
            if (biRulesDetails == null) return;
            
            var defaultBiRulesDetails = GetDefaultBiRulesDetails(session);
            // The current default is demoted to a draft before the new one is promoted. When both
            // are the same entry, it ends up Default again.
            if (defaultBiRulesDetails != null)
            {
                defaultBiRulesDetails.Status = BiRulesStatus.Draft;
                session.Save(defaultBiRulesDetails);
            }
            biRulesDetails.Status = BiRulesStatus.Default;
            session.Save(biRulesDetails);
        }

        public void UpdateBiRulesDetailsInfo(ISession session, BIRulesId biRulesId, string name, string description)
        {
            // The result is used without a null check, so this assumes the id exists.
            var biRulesDetails = commonStorageOperations.GetBiRulesDetails(session, biRulesId, true);
            biRulesDetails.Name = name;
            biRulesDetails.Description = description;
            session.Save(biRulesDetails);
        }

        /// <summary>
        /// The order puts fixedRole descending (fixed roles before others), then name ascending.
        /// </summary>
        public IQueryResult<Role> ListRoles(ISession session, bool fetchPermissions)
        {
            IList<Role> roles = session.CreateCriteria(typeof(Role))
                                       .AddOrder(new Order("fixedRole", false))
                                       .AddOrder(new Order("name", true))
                                       .List<Role>();
            if (fetchPermissions)
                foreach(Role r in roles) { int count = r.Permissions.Count; } 
            return new SimpleQueryResult<Role>(roles);
        }

        public Role GetRole(ISession session, RoleId roleId, bool fetchPermissions)
        {
            // Get returns null for an unknown id. Permissions are touched only for a role that was
            // found.
            Role role = session.Get<Role>(roleId.Id);
            if (fetchPermissions && role != null)
                    { int count = role.Permissions.Count; } 
            return role;
        }

        public RoleId AddRole(string name, string description, ISession session)
        {
            var role = new Role
                {
                    Name = name,
                    Description = description,
                };
            session.Save(role);
            // The returned id is the one the entity holds after Save.
            return role.RoleId;
        }

        /// <summary>
        /// Throws a StorageException for an unknown role. Otherwise it deletes the role's
        /// permissions and the domain groups pointing at it before the role itself, so no remaining
        /// rows reference it. It returns true whenever it does not throw.
        /// </summary>
        public bool RemoveRole(ISession session, RoleId roleId)
        {
            var role = session.Get<Role>(roleId.Id);
            if (role == null)
                throw new StorageException(
                    ServerEventMajorCode.DATABASE_ERROR,
                    ServerEventMinorCode.NO_ROLE, roleId);

            foreach (object permission in role.Permissions)
                session.Delete(permission);
            IEnumerable<DomainGroup> groups = GetGroups(session, roleId);
            foreach (DomainGroup gr in groups)
                session.Delete(gr);
            session.Delete(role);
            return true;
        }

        /// <summary>
        /// Load gives a reference to the role without a separate fetch, which is enough to use it
        /// as the value in the equality restriction.
        /// </summary>
        private static IEnumerable<DomainGroup> GetGroups(ISession session, RoleId roleId)
        {
            Role role = session.Load<Role>(roleId.Id);
            ICriteria criteria = session.CreateCriteria(typeof(DomainGroup));
            criteria.Add(Restrictions.Eq("role", role));
            return criteria.List<DomainGroup>();
        }

        public Role GetRoleByName(ISession session, string name)
        {
            return GetElementByName<Role>(session, name);
        }

        public PermissionId AddPermission(ISession session, RoleId roleId, string name)
        {
            // The permission is tied to its role only by RoleId.
            var permission = new Permission
                {
                    Name = name,
                    RoleId = roleId
                };
            session.Save(permission);
            return permission.ID;
        }

        public void DeletePermission(ISession session, PermissionId permissionId)
        {
            Permission permission = session.Get<Permission>(permissionId.Id);
            session.Delete(permission);
        }

        public Policy GetLatestPolicy(ISession session, int policyId, bool includeObsolete)
        {
            return GetLatestPolicyInternal(session, policyId, includeObsolete);
        }

        /// <summary>
        /// Picks the row with the highest version among those sharing policyId; on a tie the
        /// earliest one in the list is kept. For example, versions 1.0, 2.0 and 1.5 yield 2.0.
        /// Obsolete rows take part only when includeObsolete is true, and no match gives null.
        /// </summary>
        private static Policy GetLatestPolicyInternal(ISession session, int policyId, bool includeObsolete)
        {
            var criteria = session.CreateCriteria(typeof(Policy)).Add(Restrictions.Eq("policyid", policyId));
            if (!includeObsolete)
                criteria.Add(Restrictions.Eq("obsolete", false));
            IList<Policy> policies = criteria.List<Policy>();
            if (policies.Count == 0)
                return null;

            Policy bestPolicy = policies[0];
            ImageVersion bestVersion = bestPolicy.GetVersion();

            foreach (var policy in policies)
            {
                if (policy.GetVersion() > bestVersion)
                {
                    bestPolicy = policy;
                    bestVersion = policy.GetVersion();
                }
            }
            return bestPolicy;
        }

        /// <summary>
        /// Returns false only when the CVD does not exist. Unknown collection ids in either list
        /// are skipped.
        /// </summary>
        public bool ChangeCollections(ISession session, PvdId pvdId, IList<CollectionId> removeFrom, IList<CollectionId> addTo)
        {
            var pvd = session.Get<Pvd>(pvdId.Id);
            if (pvd == null)
                return false;
            
            if (removeFrom != null && removeFrom.Count > 0)
            {
                // Removals run before additions, so a collection listed in both ends up containing
                // the CVD.
                foreach (var collectionId in removeFrom)
                {
                    var collection = GetCollection(session, collectionId);
                    if (collection != null && collection.Cvds != null)
                        collection.Cvds.Remove(pvd);
                }
            }

            if (addTo != null && addTo.Count > 0)
            {
                foreach (var collectionId in addTo)
                {
                    var collection = GetCollection(session, collectionId);
                    // Unlike the removal branch, this assumes a found collection has a non-null
                    // Cvds set.
                    if (collection != null)
                        collection.Cvds.Add(pvd);
                }
            }

            return true;
        }

        /// <summary>
        /// Loads both entities by id and links them. The container is saved before the CVD's user
        /// is updated from the new link.
        /// </summary>
        public void AssignContainer(ISession session, ContainerId containerId, PvdId pvdId)
        {
            Container container = session.Get<Container>(containerId.Id);
            Pvd pvd = session.Get<Pvd>(pvdId.Id);
            AssignContainer(container, pvd);
            session.Save(container);
            commonStorageOperations.UpdateCvdUser(session, pvdId);
        }

        /// <summary>
        /// Links the container and CVD both ways (object and id), marks the container not pending,
        /// and gives the CVD an assign date equal to the container's operation time. It also clears
        /// the archive date and copies the container's restore token. Container.Token must be set.
        /// Nothing is persisted here.
        /// </summary>
        public void AssignContainer(Container container, Pvd pvd)
        {
            container.OperationTime = DateTime.UtcNow;
            container.Pvd = pvd;
            container.PvdId = pvd.PvdId;
            container.PendingState = PendingState.NotPending;

            pvd.AssignDate = container.OperationTime;
            pvd.ArchiveDate = null;
            pvd.ConfirmedRestoreToken = container.Token.GetSerializedRestoreToken();
        }

        /// <summary>
        /// Copies OS, license, hardware identity and instance fields from the device onto the CVD,
        /// in memory only.
        /// </summary>
        public void FillInitialCvdInfo(Container device, Pvd pvd)
        {
            pvd.OSVersion = device.OSVersion;
            pvd.OSLicenseType = device.OSLicenseType;
            pvd.Laptop = device.Laptop;
            pvd.MachineVendorName = device.MachineVendorName;
            pvd.Guid = device.MachineGUID;
            pvd.Bios = device.MachineBIOS;
            pvd.UniqueId = device.MachineUniqueId;
            pvd.RvmInstanceId = device.RvmInstanceId;
        }

        /// <summary>
        /// An id that matches nothing yields null, and the called overload then returns null
        /// without cancelling earlier assignments.
        /// </summary>
        public Assignment CreateAssignmentAndCancelPrevious(ISession session, PvdId pvdId,
                ImageIdentifier coreLayerIdentifier, TaskId taskId, AssignmentStatus status)
        {
            Pvd pvd = session.Get<Pvd>(pvdId.Id);
            BaseImage baseImage = commonStorageOperations.GetBaseImageByBiIdentifier(session, coreLayerIdentifier, true);
            Task task = session.Get<Task>(taskId.Id);
            return CreateAssignmentAndCancelPrevious(session, pvd, baseImage, task, status);
        }

        /// <summary>
        /// For each blocked CVD, records two Done assignments, each with an end time equal to the
        /// task start: one for its current base image and one for its first actual app layer. When
        /// the CVD has no app layers, FirstOrDefault gives null and the second call creates and
        /// cancels nothing.
        /// </summary>
        public void CreateBlockedAssignmentsForEnforce(ISession session, IEnumerable<Pvd> blockedCvds, Task task)
        {
            if (blockedCvds != null)
            {
                foreach (var cvd in blockedCvds)
                {
                    CreateAssignmentAndCancelPrevious(session, cvd, cvd.ActualBaseImage, task, AssignmentStatus.Done);
                    var appLayers = commonStorageOperations.GetCvdActualAppLayers(session, cvd.PvdId);
                    CreateAssignmentAndCancelPrevious(session, cvd, appLayers.FirstOrDefault(), task, AssignmentStatus.Done);
                }
            }
        }

        /// <summary>
        /// Wraps the collection's stored filter in an AND that also requires the element not to be
        /// removed and PendingState to be non-null.
        /// </summary>
        public FilterExpression GetDynamicCollectionFilter(Collection collection)
        {
            try
            {
                FilterExpression filter = FilterExpressionSerializer.Deserialize(collection.Filter);
                var combinedFilter = FilterExpressions.And(filter);
                combinedFilter.FilterDescriptions.Add(new FilterDescription((ElementProperties)CommonProperties.Removed,
                                                                       QueryFilterOperator.Eq, false));
                combinedFilter.FilterDescriptions.Add(new FilterDescription((ElementProperties)DeviceProperties.PendingState,
                                                                       QueryFilterOperator.Neq, null));
                return combinedFilter;
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown. Any other deserialization failure is logged and
                // returns null, so callers must handle a null filter.
                if (ExceptionUtils.IsExceptionFatal(e)) throw;
                logger.Warn("Error: could not deserialize collection");
                return null;
            }
        }

        /// <summary>
        /// These public variants differ only in which related objects the CvdsQueryParams flags ask
        /// to join-fetch.
        /// </summary>
        public IList<Pvd> GetCvds(ISession session, IList<PvdId> pvdIds)
        {
            return GetCvds(new CvdsQueryParams(session, pvdIds));
        }

        public IList<Pvd> GetCvdsWithContainers(ISession session, IList<PvdId> pvdIds)
        {
            var cvdsQueryParams = new CvdsQueryParams(session, pvdIds) {IncludeCvdContainers = true};
            return GetCvds(cvdsQueryParams);
        }

        public IList<Pvd> GetCvdsWithBIs(ISession session, IList<PvdId> pvdIds)
        {
            var cvdsQueryParams = new CvdsQueryParams(session, pvdIds) { IncludeBis = true };
            return GetCvds(cvdsQueryParams);
        }

        public IList<Pvd> GetCvdsWithContainersAndBIs(ISession session, IList<PvdId> pvdIds)
        {
            var cvdsQueryParams = new CvdsQueryParams(session, pvdIds)
                {
                    IncludeCvdContainers = true,
                    IncludeBis = true
                };
            return GetCvds(cvdsQueryParams);
        }

        /// <summary>
        /// Passes the ids, mapped to their long values, and a callback to
        /// RunLogicalInOperatorQuery. The callback builds a CVD query for an id set that excludes
        /// CVDs pending removal.
        /// </summary>
        private static IList<Pvd> GetCvds(CvdsQueryParams cvdsQueryParams)
        {
            return RunLogicalInOperatorQuery<Pvd, long, PvdId>(
                cvdsQueryParams.Session, cvdsQueryParams.PvdIds, x => x.Id,
                (ids, s) =>
                {
                    var criteria = cvdsQueryParams.Session.CreateCriteria(typeof (Pvd))
                        .Add(Restrictions.Eq("pendingRemoval", false));

                    if (cvdsQueryParams.IncludeCvdContainers) criteria.SetFetchMode("container", FetchMode.Join);
                    // Fetching container objects also takes a LockMode.Upgrade row lock, which
                    // NHibernate issues as a locking select. This holds those rows until the
                    // caller's transaction ends.
                    if (cvdsQueryParams.IncludeContainerObjects)
                        criteria.SetFetchMode("container.containerObjects", FetchMode.Join)
                            .SetLockMode(LockMode.Upgrade);
                    if (cvdsQueryParams.IncludeVolume) criteria.SetFetchMode("volume", FetchMode.Join);
                    if (cvdsQueryParams.IncludeBis)
                    {
                        criteria.SetFetchMode("actualBaseImage", FetchMode.Join);
                        criteria.SetFetchMode("pendingBaseImage", FetchMode.Join);
                    }
                    if (cvdsQueryParams.IncludePolicy) criteria.SetFetchMode("policy", FetchMode.Join);

                    return criteria.Add(Restrictions.InG("id", ids)).List<Pvd>();
                });
        }

        /// <summary>
        /// Prefers a non-obsolete image with this biid and falls back to an obsolete one only when
        /// none exists.
        /// </summary>
        public BaseImage GetFirstBiByBiId(ISession session, int biId)
        {
            BaseImage bi = GetFirstBiByBiId(session, biId, false);
            if (bi != null) return bi;
            return GetFirstBiByBiId(session, biId, true);
        }

        private static BaseImage GetFirstBiByBiId(ISession session, int biId, bool obsolete)
        {
            ICriteria c = session.CreateCriteria(typeof(BaseImage));
            c.Add(Restrictions.Eq("biid", biId)).Add(Restrictions.Eq("obsolete", obsolete));
            // Ordering by id makes the lowest-id match the one returned.
            c.AddOrder(Order.Asc("id"));
            IList lstResult = c.List();
            if (lstResult.Count == 0)
                return null;
            return (BaseImage)lstResult[0];
        }

        /// <summary>
        /// The lookup only serves the debug log, telling an update of an existing key from an
        /// insert of a new one. The write below happens in both cases.
        /// </summary>
        public void SetConfigParam(ISession session, string key, string value)
        {
            try
            {
                     var confEntity = commonStorageOperations.GetServerConfigParam(session, key);
                     logger.DebugFormat("Try to write key:{0}. Key found in database with value:{1} updating to value:{2}", key, confEntity.Value, value);
            }
            catch (InvalidKeyException)
            {
                // GetServerConfigParam signals a missing key with InvalidKeyException, which is
                // expected here and not an error.
                logger.DebugFormat("Try to write key:{0}. Key not found in database. Adding with value:{1}", key, value);
            }
            commonStorageOperations.SetConfigParam(session, key, value);
        }

        /// <summary>
        /// Returns the stored value, or null when the key does not exist. A missing key is logged
        /// as a warning, not thrown.
        /// </summary>
        public string GetConfigParam(ISession session, string key)
        {
            logger.InfoFormat("Try to read key:{0} from database", key);
            try
            {
                var confEntity = commonStorageOperations.GetServerConfigParam(session, key);
                return confEntity.Value;
            }
            catch (InvalidKeyException)
            {
                logger.WarnFormat("Key:{0} not found in database", key);
            }
            return null;
        }

        public Dictionary<string, string> GetConfigParams(ISession session)
        {
            logger.InfoFormat("Try to read all keys from database");
            var dbKeys = new Dictionary<string, string>();

            var globalConfig = commonStorageOperations.GetServerConfigList(session);

            foreach (var item in globalConfig)
            {
                // The indexer assignment means a later entry with the same name overwrites an
                // earlier one. No entries give an empty dictionary.
                dbKeys[item.Name] = item.Value;
            }
            return dbKeys;
        }

        private static ICriteria GetContainerWithPvdCriteria(ISession session, ContainerId containerId)
        {
            // CreateAlias uses an inner join by default, so a container with no CVD is not
            // matched.
            return session.CreateCriteria<Container>()
                .CreateAlias("pvd", "pvd")
                .Add(Restrictions.Eq("id", containerId.Id));
        }

        public Container GetContainerWithCvdAndVolume(ISession session, ContainerId containerId)
        {
            return GetContainerWithCvdAndVolume(session, containerId, false);
        }

        public Container GetContainerWithCvdAndVolumeAndObjects(ISession session, ContainerId containerId)
        {
            return GetContainerWithCvdAndVolume(session, containerId, true);
        }

        /// <summary>
        /// Join-fetches the CVD's volume. With withObjects it also joins the container objects and
        /// takes an upgrade lock. Returns null when no container with a CVD matches the id. Only
        /// the first row is used, so duplicate root rows from a collection join do not matter.
        /// </summary>
        private static Container GetContainerWithCvdAndVolume(ISession session, ContainerId containerId, bool withObjects)
        {
            var criteria = GetContainerWithPvdCriteria(session, containerId)
                .SetFetchMode("pvd.volume", FetchMode.Join);

            if (withObjects)
                criteria.SetFetchMode("containerObjects", FetchMode.Join)
                      .SetLockMode(LockMode.Upgrade);

            var containerList = criteria.List();
            return containerList.Count > 0 ? (Container)containerList[0] : null;
        }
    }
}
