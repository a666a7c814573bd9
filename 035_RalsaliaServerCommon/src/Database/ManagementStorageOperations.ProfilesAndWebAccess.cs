/*
 * Runs NHibernate reads and writes for folders, drivers, profiles, the stored license, task
 * actions, web-accessible CVDs, base-image license keys and layer assignments. Every public method
 * takes an open session from its caller and changes entities through it, leaving the flush to the
 * caller in most paths. The assignment methods turn a list of assignment ids into groups of CVDs
 * that share the same layers to apply. GetAssignmentPairsForApply queries lean projections, groups
 * them per CVD and then merges CVDs whose layer combination matches. GetCvdsForApply instead
 * groups CVDs per single layer image.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Database
{
    public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
    {
        #region Folders

        /// <summary>
        /// Returns the first folder whose name matches; when parent is null no parent restriction
        /// is added, so a folder with that name under any parent can match, not only root folders.
        /// </summary>
        public Folder GetFolderSiblingByName(NHibernate.ISession session, string name, FolderId parent)
        {
            var criteria = session.CreateCriteria(typeof(Folder))
                .Add(Restrictions.Eq("name", name));
            if (parent != null)
            {
                criteria.Add(Restrictions.Eq("parent", parent.Id));
            }
            // Several rows may match; only the first is returned, and an empty result yields null.
            var retList = criteria.List();
            if (retList.Count == 0) return null;
            return (Folder)retList[0];
        }

        #endregion Folders

        #region Drivers

        /// <summary>
        /// Only the driver's LogicalId is used for the lookup; the other fields of the passed
        /// driver are ignored.
        /// </summary>
        public Driver GetDriverByLogicalId(NHibernate.ISession session, Driver driver)
        {
            return commonStorageOperations.GetDriverByLogicalId(session, driver.LogicalId);
        }

        /// <summary>
        /// Loads every folder and removes the driver from each Drivers collection, so no folder
        /// keeps a link to it; the removals are persisted when the session flushes.
        /// </summary>
        private static void RemoveDriverFromFolders(NHibernate.ISession session, Driver driver)
        {
            var folders = session.CreateCriteria(typeof (Folder)).List<Folder>();
            foreach (var folder in folders)
            {
                folder.Drivers.Remove(driver);
            }
        }

        #endregion Drivers

        #region Profiles

        public ProfileId AddProfile(NHibernate.ISession session, Profile profile)
        {
            // Save returns the generated identifier, which is cast to int and wrapped in a
            // ProfileId.
            var id = (int)session.Save(profile);
            return new ProfileId(id);
        }

        public Profile GetProfile(NHibernate.ISession session, ProfileId profileId)
        {
            // session.Get returns null when no profile has this id.
            return session.Get<Profile>(profileId.Id);
        }

        public IList<Profile> GetProfiles(NHibernate.ISession session, IList<ProfileId> profileIds)
        {
            // The id list goes through RunLogicalInOperatorQuery with Id as the selector; the
            // callback adds an IN restriction on id over the ids it is given and uses the outer
            // session.
            return RunLogicalInOperatorQuery(session, profileIds, (x => x.Id), (ids, s) =>
            {
                var criteria = session.CreateCriteria(typeof (Profile));
                criteria.Add(Restrictions.InG("id", ids));
                 return criteria.List<Profile>();
            });
        }

        public void RemoveProfiles(NHibernate.ISession session, IList<ProfileId> ids)
        {
            var list = GetProfiles(session, ids);
            // Clearing Folders before Delete removes the profile's links to folders so the profile
            // row can be deleted on its own.
            if(list == null) return;
            foreach (var profile in list)
            {
                profile.Folders.Clear();
                session.Delete(profile);
            }
        }

        /// <summary>
        /// Works like RemoveProfiles for a single profile found by name; an unknown name does
        /// nothing.
        /// </summary>
        public void RemoveProfileByName(NHibernate.ISession session, string profileName)
        {
            var profile = GetProfileByName(session, profileName);
            if (profile != null)
            {
                profile.Folders.Clear();
                session.Delete(profile);
            }
        }

        #endregion Profiles

        #region License

        /// <summary>
        /// Keeps a single license row: the first time, a new row is saved and flushed at once;
        /// after that, the first row found is updated in place.
        /// </summary>
        public void UpdateLicense(NHibernate.ISession session, byte[] image, LicenseKeyType type)
        {
            var criteria = session.CreateCriteria(typeof(LicenseStore));
            var licenses = criteria.List<LicenseStore>();
            if(licenses.Count == 0)
            {
                var license = new LicenseStore {Image = image, Type = type};
                session.Save(license);
                session.Flush();
                return;
            }
            // The loaded entity is tracked by the session, so these assignments are written on the
            // caller's next flush without calling Save.
            licenses[0].Image = image;
            licenses[0].Type = type;
        }

        /// <summary>
        /// Returns the first stored license, or null when the table is empty.
        /// </summary>
        public LicenseStore GetLicense(NHibernate.ISession session)
        {
            var criteria = session.CreateCriteria(typeof(LicenseStore));
            var licenses = criteria.List<LicenseStore>();
            return licenses.Count == 0 ? null : licenses[0];
        }

        #endregion License

        #region Task

        /// <summary>
        /// The first profile with this exact name, or null; duplicates beyond the first are
        /// ignored.
        /// </summary>
        public Profile GetProfileByName(NHibernate.ISession session, string name)
        {
            var retList = session.CreateCriteria(typeof(Profile))
                        .Add(Restrictions.Eq("name", name))
                        .List<Profile>();
            if (retList.Count == 0) return null;
            return retList[0];
        }

        /// <summary>
        /// Reloads the task by id and acts only when it exists and has a work queue entity;
        /// otherwise the call does nothing.
        /// </summary>
        public void SetTaskWorkQueueEntityAction(NHibernate.ISession session, Ralsalia.Common.SerializedObjects.Task task, WorkQueueEntityAction action)
        {
            Ralsalia.Common.SerializedObjects.Task taskToTune = session.Get<Ralsalia.Common.SerializedObjects.Task>(task.TaskId.Id);
            if (taskToTune!=null && taskToTune.WorkQueueEntity != null)
            {
                // The queue entity gets the immediate action first, then the task status follows:
                // Pause maps to Paused, Resume to Running, and both Stop and Retry to Canceled.
                SetWorkQueueEntityAction(session, new List<long>{ taskToTune.WorkQueueEntity.ID }, action);

                switch (action)
                {
                    case WorkQueueEntityAction.Pause:
                        taskToTune.StatusCode = TaskStatusCodeUtil.ChangeStatus(taskToTune.StatusCode, TaskStatusCode.Paused);
                        break;
                    case WorkQueueEntityAction.Resume:
                        taskToTune.StatusCode = TaskStatusCodeUtil.ChangeStatus(taskToTune.StatusCode, TaskStatusCode.Running);
                        break;
                    case WorkQueueEntityAction.Stop:
                    case WorkQueueEntityAction.Retry:
                         taskToTune.StatusCode = TaskStatusCodeUtil.ChangeStatus(taskToTune.StatusCode,TaskStatusCode.Canceled);
                         break;
                     default:
                         // Any other action value throws an ArgumentException with the action
                         // name.
                         throw new ArgumentException(action.ToString());
                }
            }
        }

        public void SetWorkQueueEntityAction(NHibernate.ISession session, IList<long> workQueueEntityIds, WorkQueueEntityAction action)
        {
            // Ids are joined with commas for the trace, e.g. ids 4 and 9 log as "[4,9]".
            logger.TraceFormat("Setting action: {0} on work tasks with ids: [{1}]", action, string.Join(",", Array.ConvertAll<long, string>(workQueueEntityIds.ToArray(), Convert.ToString)));
            foreach (var entityId in workQueueEntityIds)
            {
                var workQueueEntity = session.Get<WorkQueueEntity>(entityId);
                // LockMode.Upgrade takes a pessimistic row lock on the entity, so concurrent
                // writers to the same queue entry wait until this transaction ends.
                session.Lock(workQueueEntity, NHibernate.LockMode.Upgrade);
                workQueueEntity.ImmediateAction = action;
                // Resume also clears the failure streak: the counter goes back to 0 and the first
                // failure time is reset to null.
                if (action == WorkQueueEntityAction.Resume) {
                    workQueueEntity.FailuresInSequence = 0;
                    workQueueEntity.FirstFailureInSequence = null;
                }
            }
        }
        #endregion Task

        #region WebAccess

        /// <summary>
        /// The returned count is the number of drivers loaded before DeleteDrivers runs.
        /// </summary>
        public int DeleteAllDrivers(NHibernate.ISession session)
        {
            var drivers = commonStorageOperations.GetAllDrivers(session);
            DeleteDrivers(session, drivers);
            return drivers.Count;
        }

        /// <summary>
        /// Builds the web-access CVD query and joins its Users as userProfiles to select the CVDs
        /// that belong to this sid.
        /// </summary>
        public IList<Pvd> GetUserCvds(NHibernate.ISession session, string sid, int maxResults)
        {
            var criteria = QueryCvdsForWebAccess(session, false);

            var activatedByMeCriterion = Restrictions.Eq("userProfiles.activationSid", sid);
            // A profile counts as not activated when activationSid is null or empty.
            var unnactivatedCriterion = Restrictions.Or(Restrictions.IsNull("userProfiles.activationSid"), Restrictions.Eq("userProfiles.activationSid", String.Empty));
            var localSidCriterion = Restrictions.Eq("userProfiles.localSid", sid);

            // A row matches when it was activated by this sid, or when it is not activated and its
            // localSid equals this sid.
            criteria
                .CreateAlias("Users", "userProfiles")
                .Add(Restrictions.Or(activatedByMeCriterion, (Restrictions.And(unnactivatedCriterion,localSidCriterion))))
                .SetMaxResults(maxResults);

            var retList = criteria.List<Pvd>();
            // The join to users can return the same Pvd more than once, so duplicates are removed
            // in memory after the row limit has been applied.
            return retList.Distinct().ToList();
        }

        /// <summary>
        /// With an empty or null search string, every web-accessible CVD is returned, ordered by
        /// name; otherwise the string is matched as a substring of the activation user name, or of
        /// the local user name when not activated.
        /// </summary>
        public IList<Pvd> GetMatchingUserCvds(NHibernate.ISession session, string searchString)
        {
            var criteria = QueryCvdsForWebAccess(session, false);
            if (!string.IsNullOrEmpty(searchString))
            {
                var activatedByMeCriterion = Restrictions.Like("userProfiles.activationUserName", "%" + searchString + "%");
                var unnactivatedCriterion = Restrictions.Or(Restrictions.IsNull("userProfiles.activationSid"), Restrictions.Eq("userProfiles.activationSid", String.Empty));
                var localSidCriterion = Restrictions.Like("userProfiles.localUserName", "%" + searchString + "%");

                criteria
                    .CreateAlias("Users", "userProfiles")
                    .Add(Restrictions.Or(activatedByMeCriterion, (Restrictions.And(unnactivatedCriterion, localSidCriterion))));
            }
            return criteria.List<Pvd>();
        }

        /// <summary>
        /// Base query for CVDs shown on web access: not a reference, not pending removal and not
        /// blocked, ordered by name ascending.
        /// </summary>
        private static NHibernate.ICriteria QueryCvdsForWebAccess(NHibernate.ISession session, bool liveCvdsOnly)
        {
            var criteria = session.CreateCriteria(typeof (Pvd));
            criteria.Add(Restrictions.Eq("reference", false))
                .Add(Restrictions.Eq("pendingRemoval", false))
                .Add(Restrictions.Eq("blockWebAccess", false))
                .AddOrder(Order.Asc("name"));
            // With liveCvdsOnly, an alias join to container is added and only CVDs with a
            // container id are kept.
            if (liveCvdsOnly)
                criteria.CreateAlias("container", "container").Add(Restrictions.IsNotNull("container.id"));
            return criteria;
        }

        /// <summary>
        /// Reads the container's DriversInfo XML and deserializes it; a null XML gives null.
        /// </summary>
        public ContainerDriverInfo GetDriversInfo(NHibernate.ISession session, ContainerId containerId)
        {
            var container = commonStorageOperations.GetContainer(session, containerId);
            var xmlDrivers = container.ContainerObjects.DriversInfo;
            if (xmlDrivers == null) return null;
            try
            {
                return XmlUtils.XmlDeserializeObjectFromString<ContainerDriverInfo>(xmlDrivers);
            }
            catch
            {
                logger.Info(string.Format("Wrong ContainerDriverInfo format for container {0}", containerId));
            }
            return null;
        }

        /// <summary>
        /// Only sets the property on the entity; it reaches the database only when the entity
        /// belongs to a session that is flushed later.
        /// </summary>
        public void SetDriverEnabled(Driver driver, bool enabled)
        {
            driver.Enabled = enabled;
        }

        /// <summary>
        /// Web access is stored inverted: allowed true sets BlockWebAccess to false, which
        /// QueryCvdsForWebAccess then includes.
        /// </summary>
        public void AllowWebAccess(Pvd pvd, bool allowed)
        {
            pvd.BlockWebAccess = !allowed;
        }

        #endregion WebAccess

        #region LicenseKey

        public IList<LicenseKey> GetBiLicenseKeys(NHibernate.ISession session, ImageIdentifier biIdentifier)
        {
            var bi = commonStorageOperations.GetBaseImageByBiIdentifier(session, biIdentifier, true);
            // Returns a new list copied from the base image's keys, or null when it has none.
            return bi.LicenseKeys == null ? null : bi.LicenseKeys.ToList();
        }

        /// <summary>
        /// Keys with Id 0 are treated as new and saved under biId; other keys are looked up, and
        /// only License and Description are copied onto the stored row.
        /// </summary>
        public void UpdateBiLicenseKeys(NHibernate.ISession session, int biId, IList<LicenseKey> changedKeys)
        {
            if (changedKeys == null) return;
            foreach (var key in changedKeys)
            {
                if (key.Id == 0)
                {
                    // New key
                    key.BiId = biId;
                    session.Save(key);
                }
                else
                {
                    // An existing key 
                    var existingKey = session.Get<LicenseKey>(key.Id);
                    // An id with no stored row is skipped without error.
                    if (existingKey != null)
                    {
                        existingKey.License = key.License;
                        existingKey.Description = key.Description;
                    }
                }
            }
        }

        public void DeleteBiLicenseKeys(NHibernate.ISession session, IList<LicenseKey> deletedKeys)
        {
            // Each key passed in is deleted through the session.
            foreach (var key in deletedKeys)
            {
                session.Delete(key);
            }
        }

        #endregion LicenseKey

        /// <summary>
        /// Collects the download-only assignments reached from the given ids, groups them per CVD,
        /// then merges CVDs whose layer set is the same into one LayerAssignment key with its list
        /// of CVDs.
        /// </summary>
        public IDictionary<LayerAssignment, IList<PvdId>> GetAssignmentPairsForApply(NHibernate.ISession session, IList<long> assignmentIds, bool onlyCompleted)
        {
            var downloadOnlyAssignments = GetDownloadOnlyAssignmentsTypes();
            var assignments = new HashSet<LeanAssignment>(GetDownloadOnlyAssignments(session, assignmentIds, downloadOnlyAssignments, onlyCompleted));
            // No matching assignments gives an empty dictionary, not null.
            if (assignments.Count == 0)
                return new Dictionary<LayerAssignment, IList<PvdId>>();
            IDictionary<PvdId, IList<LeanAssignment>> cvdToLayersMap = new Dictionary<PvdId, IList<LeanAssignment>>();
            foreach (var assignment in assignments)
            {
                AddToDictionary(cvdToLayersMap, new PvdId(assignment.CvdId), assignment);
            }

            return CalcUniqueAssignmentsMap(cvdToLayersMap);
        }

        /// <summary>
        /// Returns every non-obsolete download-only assignment of each CVD touched by the requested
        /// ids, not only the requested ones, projected into LeanAssignment with base image data.
        /// </summary>
        private static IList<LeanAssignment> GetDownloadOnlyAssignments(NHibernate.ISession session, IEnumerable<long> assignmentIds, IList<int> downloadOnlyAssignments, bool onlyCompleted)
        {
            return RunLogicalInOperatorQuery(session, assignmentIds, (x => x), (ids, s) =>
            {
                // This subquery selects the pvdId of each requested assignment that is
                // non-obsolete and download-only.
                var assignmentsToQueryAux = DetachedCriteria.For<Assignment>()
                    .Add(Restrictions.InG("id", ids))
                    .Add(Restrictions.Eq("obsolete", false))
                    .Add(Restrictions.InG("type", downloadOnlyAssignments))
                    .SetProjection(Projections.ProjectionList().Add(Projections.Property("pvdId")))
                    ;

                // This subquery selects CVDs that still have a download-only, non-obsolete
                // assignment whose status is not Done.
                var cvdsWithNonCompletedCommands = DetachedCriteria.For<Assignment>()
                    .Add(Restrictions.Eq("obsolete", false))
                    .Add(Restrictions.InG("type", downloadOnlyAssignments))
                    .Add(Restrictions.Not(Restrictions.Eq("status", (int)AssignmentStatus.Done)))
                    .SetProjection(Projections.ProjectionList().Add(Projections.Property("pvdId")))
                    ;

                // The clone keeps the first subquery unchanged while the copy may gain the extra
                // completed-only restriction.
                var assignmentsToQuery = NHibernate.CriteriaTransformer.Clone(assignmentsToQueryAux);

                // With onlyCompleted, a CVD is dropped if any of its download-only assignments is
                // not Done yet.
                if (onlyCompleted)
                {
                    assignmentsToQuery.Add(Subqueries.PropertyNotIn("pvdId", cvdsWithNonCompletedCommands));
                }

                // The outer query joins baseImage as bi and projects the columns into properties
                // named CvdId, Guid, BiId, MajorVersion, MinorVersion and AssignmentType, which
                // AliasToBean fills by name.
                var criteria = session.CreateCriteria(typeof(Assignment))
                       .Add(Subqueries.PropertyIn("pvdId", assignmentsToQuery))
                       .Add(Restrictions.Eq("obsolete", false))
                       .Add(Restrictions.InG("type", downloadOnlyAssignments))
                       .SetFetchMode("baseImage", NHibernate.FetchMode.Join).CreateAlias("baseImage", "bi")
                       .SetProjection(new[]
                {
                    Projections.ProjectionList()
                        .Add(Projections.Alias(Projections.Property("pvdId"), "CvdId"))
                        .Add(Projections.Alias(Projections.Property("bi.id"), "Guid"))
                        .Add(Projections.Alias(Projections.Property("bi.biid"), "BiId"))
                        .Add(Projections.Alias(Projections.Property("bi.majorVersion"), "MajorVersion"))
                        .Add(Projections.Alias(Projections.Property("bi.minorVersion"), "MinorVersion"))
                        .Add(Projections.Alias(Projections.Property("type"), "AssignmentType"))
                });
                return criteria.SetResultTransformer(NHibernate.Transform.Transformers.AliasToBean<LeanAssignment>()).List<LeanAssignment>();
            });
        }

        /// <summary>
        /// Every AssignmentType value that has the DownloadOnly flag, as ints for the IN
        /// restrictions.
        /// </summary>
        private static List<int> GetDownloadOnlyAssignmentsTypes()
        {
            return Enum.GetValues(typeof (AssignmentType)).Cast<AssignmentType>().Where(x => x.HasFlag(AssignmentType.DownloadOnly))
                    .Select(x => (int) x).ToList();
        }

        /// <summary>
        /// For each CVD, sorts its assignments into one base layer, app layers to apply and layers
        /// without warmup, and ORs the two update flags across all of them.
        /// </summary>
        private static Dictionary<LayerAssignment, IList<PvdId>> CalcUniqueAssignmentsMap(IDictionary<PvdId, IList<LeanAssignment>> cvdToLayersMap)
        {
            var uniqueAssignments = new Dictionary<LayerAssignment, IList<PvdId>>();
            foreach (var entry in cvdToLayersMap)
            {
                var appLayersToApply = new List<ImageIdentifier>();
                var appLayersWithoutWarmup = new List<ImageIdentifier>();
                ImageIdentifier osBi = null;
                var updateIfNeeded = false;
                var updateDefault = false;
                foreach (var assignment in entry.Value)
                {
                    var imageIdentifier = new ImageIdentifier(assignment.Guid, assignment.BiId, new ImageVersion(assignment.MajorVersion, assignment.MinorVersion));
                    var assignmentType = (AssignmentType) assignment.AssignmentType;
                    updateIfNeeded |= assignmentType.HasFlag(AssignmentType.UpdateIfNeeded);
                    updateDefault |= assignmentType.HasFlag(AssignmentType.UpdateDefault);
                    // BaseLayer is checked first, so a type with both flags counts as base; if a
                    // CVD has several base assignments, the last one read is kept.
                    if (assignmentType.HasFlag(AssignmentType.BaseLayer))
                    {
                        osBi = imageIdentifier;
                    }
                    else if (assignmentType.HasFlag(AssignmentType.AppLayer))
                    {
                        appLayersToApply.Add(imageIdentifier);
                    }
                    else
                    {
                        appLayersWithoutWarmup.Add(imageIdentifier);
                    }
                }
                // Need to sort the app layers to create a constant split id. Sorting the base images ordered by their baseimage id
                appLayersToApply.Sort(CompareIdentifier);
                appLayersWithoutWarmup.Sort(CompareIdentifier);


                var la = new LayerAssignment(osBi, appLayersToApply, appLayersWithoutWarmup, updateIfNeeded, updateDefault);
                // CVDs whose LayerAssignment matches an existing key are added to that key's CVD
                // list.
                AddToDictionary(uniqueAssignments, la, entry.Key);
            }
            return uniqueAssignments;
        }

        /// <summary>
        /// Orders identifiers by ascending Guid, e.g. Guid 3 against 7 gives -4, so 3 comes first.
        /// </summary>
        private static int CompareIdentifier(ImageIdentifier x, ImageIdentifier y)
        {
            return x.Guid - y.Guid;
        }

        /// <summary>
        /// Groups CVDs by layer image for the apply step; both joins are left outer, so assignments
        /// without a base image or CVD are still loaded.
        /// </summary>
        public IDictionary<ImageIdentifier, IList<PvdId>> GetCvdsForApply(NHibernate.ISession session, IList<long> assignmentIds, bool onlyCompleted, bool isMigration)
        {
            var pairedLayerCvds = new Dictionary<ImageIdentifier, IList<PvdId>>();
            var assignments = RunLogicalInOperatorQuery(session, assignmentIds, (x => x), (ids, s) =>
            {
                return session.CreateCriteria(typeof(Assignment))
                       .Add(Restrictions.InG("id", ids))
                       .SetFetchMode("baseImage", NHibernate.FetchMode.Join).CreateAlias("baseImage", "baseImage", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                       .SetFetchMode("pvd", NHibernate.FetchMode.Join).CreateAlias("pvd", "pvd", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                       .List<Assignment>();
            });

            if (assignments.Count == 0)
                return pairedLayerCvds;
            foreach (var assignment in assignments)
            {
                // For migration only base layer assignments are kept; otherwise base and app layer
                // assignments are kept and any other type is skipped.
                if (!((AssignmentType)assignment.Type).HasFlag(AssignmentType.BaseLayer) && isMigration) continue;
                if (!((AssignmentType)assignment.Type).HasFlag(AssignmentType.BaseLayer) && !((AssignmentType)assignment.Type).HasFlag(AssignmentType.AppLayer) && !isMigration) continue;

                var assignmentLayer = assignment.BaseImage;
                // A base layer counts as targeted when it is the CVD's pending base image; an app
                // layer counts when the CVD holds it with Enforced status.
                var targetedBis = ((AssignmentType)assignment.Type).HasFlag(AssignmentType.BaseLayer) ? assignment.Pvd.PendingBaseImageID == assignmentLayer.ID : assignment.Pvd.AppLayers.Any(x => x.LayerId == assignmentLayer.ID && x.LayerStatus == LayerStatus.Enforced);

                // Layer warmup must also be set in the CVD's action flags; otherwise the
                // assignment is never added.
                var lwuEnabled = targetedBis && ActionFlagsUtility.IsLayerWarmupSet(assignment.Pvd.ActionFlags);
                // Without onlyCompleted, every targeted warmup assignment is added whatever its
                // status; with onlyCompleted, only those whose status is Done are added.
                if (lwuEnabled && !onlyCompleted)
                {
                    // Add assignments applicable to remote apply
                    AddToDictionary(pairedLayerCvds, assignment.BaseImage.GetImageIdentifier(), assignment.Pvd.PvdId);
                }
                if (onlyCompleted)
                {
                    // Add assignments that need attention but have already been applied
                    if (lwuEnabled &&
                        (assignment.Status == (int) AssignmentStatus.Done))
                    {
                        AddToDictionary(pairedLayerCvds, assignment.BaseImage.GetImageIdentifier(), assignment.Pvd.PvdId);
                    }
                }
            }
            return pairedLayerCvds;
        }
    }
}
