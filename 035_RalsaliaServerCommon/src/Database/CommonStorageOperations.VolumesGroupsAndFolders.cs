/*
 * Reads and updates the server's database records through NHibernate: server and gateway nodes,
 * volumes and their capacity statistics, layer assignments, containers with their AD groups,
 * drivers, folders and server registration. Every public method works inside an ISession the
 * caller supplies. Several updates only change properties on entities that session loaded, so they
 * reach the database when the caller flushes or commits. Queries over many ids go through
 * RunLogicalInOperatorQuery, which is given a key selector and a lambda that builds an InG
 * restriction from a batch of ids. The AD-group sync depends on ordered flushes: new groups are
 * resolved or saved first, then container links are added, then links are removed, and last,
 * groups with no containers left are deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Common.Signatures;
using System.Data.SqlClient;
using System.Threading;
using NHibernate.SqlCommand;
using NHibernate.Type;
using Ralsalia.Server.Common.Utils;
using Ralsalia.Common;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Server.Common.StatisticsInfrastructure;

namespace Ralsalia.Server.Common.Database
{
	public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
	{
        /**
		 * Gets a list of all gateways configured in the system.
		 */
        public IList<GatewayServerNode> GetGatewayList(ISession session)
        {
            // The criteria from ListGateways is run as it is, with no restriction added here.
            return ListGateways(session).List<GatewayServerNode>();
        }


        /**
		 * Gets a list of all servers/nodes configured in the system.
		 */
        public IList<ServerNode> GetServerNodeList(ISession session)
        {
            return ListDbServerNodes(session).List<ServerNode>();
        }

        /**
		 * Returns the management server node (the node that hosts SDSController)
		 */
        public ServerNode GetManagementNode(ISession session)
        {
            // Filters the server-node criteria on the management flag. If no node matches, the
            // result is null; if several match, the first row in query order is returned.
            IList<ServerNode> serverNodeList = ListDbServerNodes(session).Add(Restrictions.Eq("management", true)).List<ServerNode>();
            if (serverNodeList.Count <= 0)
                return null;
            return serverNodeList[0];
        }

        /**
		 * Gets a list of all mounted volumes configured in the system.
		 * 
		 * @param includeUserBlocked flag to include or exclude user blocked ones
		 * @param includeRemoving flag to include or exclude volumes under removing
		 * 
		*/
        public IList<Volume> GetMountedVolumeList(ISession session, bool includeUserBlocked, bool includeRemoving)
        {
            // Both flags go unchanged to ListDbMountedVolumes, which applies the filtering.
            return ListDbMountedVolumes(session, includeUserBlocked, includeRemoving).List<Volume>();
        }


        /**
		 * Sets the state of the specified volume.
		 * 
		 * @param id The id of the volume
		 * @param state The volume's state
		*/
        public void SetVolumeState(ISession session, int id, VolumeState state)
        {
            // There is no explicit save: the new state is written when the session flushes,
            // because the volume was loaded by and is tracked in this session.
            Volume v = this.GetVolume(session, id);
            v.State = state;
        }

        /**
		 * Sets the user state of the specified volume.
		 * 
		 * @param id The id of the volume
		 * @param state The volume's state
		*/
        public void SetVolumeUserState(ISession session, int id, VolumeUserState state)
        {
            Volume v = this.GetVolume(session, id);
            v.UserState = state;
        }

        /// <summary>
        /// Together with the next two helpers, builds the assignment criteria in layers: all
        /// assignments, then non-obsolete ones, then those of one pvd. Each call starts a fresh
        /// criteria, so restrictions never carry over between calls.
        /// </summary>
        private static ICriteria GetOpenAssignmentCriteria(ISession session, Pvd pvd)
        {
            return GetOpenAssignmentCriteria(session).Add(Restrictions.Eq("pvd", pvd));
        }

        private static ICriteria GetOpenAssignmentCriteria(ISession session)
        {
            return GetAssignmentsCriteria(session).Add(Restrictions.Eq("obsolete", false));
        }

        private static ICriteria GetAssignmentsCriteria(ISession session)
        {
            return session.CreateCriteria(typeof (Assignment));
        }

        /// <summary>
        /// Fetches assignments by id whether or not they are obsolete. The four join fetches load
        /// the base image, pvd, container and task in the same query, so reading them later does
        /// not trigger lazy loads.
        /// </summary>
        public IList<Assignment> GetAssignmentsWithAssociations(ISession session, IEnumerable<long> assignmentIds)
        {
            return RunLogicalInOperatorQuery<Assignment, long, long>(session, assignmentIds,
                x => x,
                (ids, s2) => GetAssignmentsCriteria(session)
                    .SetFetchMode("baseImage", FetchMode.Join)
                    .SetFetchMode("pvd", FetchMode.Join)
                    .SetFetchMode("container", FetchMode.Join)
                    .SetFetchMode("task", FetchMode.Join)
                    .Add(Restrictions.InG("id", ids)).List<Assignment>()
            );
        }

        /**
		 * Gets a list of open assignments for the specified Pvd (CVD).
		 * 
		 * @param cvd the contained volume
		 * @return a list of open assignments (can be empty but never null)
		 * @throws DataAccessException if something went wrong
		 */
        public IList<Assignment> GetCurrentLayerAssignments(ISession session, Pvd cvd)
        {
            // CreateAlias makes an inner join, so open assignments with no base image are left
            // out, as are those whose layer type is Base.
            return GetOpenAssignmentCriteria(session, cvd)
                .CreateAlias("baseImage", "baseImage").Add(Restrictions.Not(Restrictions.Eq("baseImage.layerType", LayerType.Base)))
                .List<Assignment>();
        }

        /**
        * Gets a list of open assignments for the specified Pvd (CVD).
        * 
        * @param cvd the contained volume
        * @return a list of open assignments (can be empty but never null)
        * @throws DataAccessException if something went wrong
        */
         public IList<Assignment> GetCurrentAssignments(ISession session, Pvd cvd)
        {
            // Same query with no layer-type filter, but the alias still inner-joins baseImage, so
            // open assignments without a base image are not returned.
            return GetOpenAssignmentCriteria(session, cvd).CreateAlias("baseImage", "baseImage").List<Assignment>();
        }

        /// <summary>
        /// The guid is compared in its string form. Null is returned unless exactly one row
        /// matches, so both zero matches and duplicate matches (for example two non-obsolete nodes
        /// sharing a guid) give null.
        /// </summary>
        private static ServerNode GetServerNodeByGuid(ISession session, Guid guid, bool obsolete)
        {
            ICriteria criteria = session.CreateCriteria(typeof(ServerNode));
            criteria.Add(Restrictions.Eq("guid", guid.ToString())).Add(Restrictions.Eq("obsolete", obsolete));

            var foundServers = criteria.List();
            return (foundServers.Count != 1) ? null : (ServerNode)foundServers[0];
        }

        /// <summary>
        /// Unlike the guid lookup, this throws InvalidDataException when the id matches zero rows
        /// or more than one.
        /// </summary>
        private static ServerNode GetServerNodeById(ISession session, int serverId, bool obsolete)
        {
            ICriteria criteria = session.CreateCriteria(typeof (ServerNode));
            criteria.Add(Restrictions.Eq("id", serverId)).Add(Restrictions.Eq("obsolete", obsolete));

            IList foundServers = criteria.List();
            if (foundServers.Count != 1)
            {
                throw new InvalidDataException(
                    string.Format("Couldn't find a registered server with unique ID '{0}', obsolete={1}",
                                  serverId, obsolete));
            }

            return (ServerNode) foundServers[0];
        }

        /**
         * Sets the containers' connection status: 
         * ONLINE (if the containers are connected) or OFFLINE (if the container are disconnected)
         * The function serves 2 purposes: it's faster than a loop, and since the server disconnection event is one transaction, 
         * if it fails, it won't mess up the containers statuses
         * 
         * @param serverId The server Id the containers are connected/disconnected from.
         * @param attributes The state to set the containers to
         * @throws DataAccessException if something went wrong
         */
        public void BatchUpdateContainerConnectStatus(ISession session, int serverId, ContainerState attributes)
        {
            // Every container attached to the server gets the given state, has its ServerID
            // cleared and ConnectTime set to the current UTC time, all in one statement within the
            // caller's transaction.
            string updateContainersCommand =
                "UPDATE Container set Attributes = :attributes, ServerID = null, ConnectTime = :time " +
                "WHERE ServerID = :id";

            // This is a native SQL update, so Container entities already loaded in this session
            // keep their old in-memory values.
            session.CreateSQLQuery(updateContainersCommand)
                .SetDateTime("time", DateTime.UtcNow)
                .SetInt32("id", serverId)
                .SetInt32("attributes", (int)attributes)
                .ExecuteUpdate();
        }

        /**
         * Updates the block size of an existing volume.
         * 
         * @param volumeId The id of the volume to update
         * @throws DataAccessException if something went wrong
         */
        public void UpdateVolumeBlockSize(ISession session, int volumeId, long blockSize)
        {
            // Tracked entity: the new block size is persisted when the session flushes.
            Volume v = this.GetVolume(session, volumeId);
            v.BlockSize = blockSize;
        }

        /**
         * Updates the capacity of an existing volume.
         * 
         * @param volumeId The id of the volume to update
         * @throws DataAccessException if something went wrong
         */
        public void UpdateVolumeCapacity(ISession session, int volumeId, long capacity, long freeSpace)
        {
            // Capacity and free space are stored in bytes on the entity and converted only for the
            // statistics.
            Volume v = this.GetVolume(session, volumeId);
            v.Capacity = capacity;
            v.FreeSpace = freeSpace;
            // The statistics are pushed immediately, whether or not the caller's transaction later
            // commits.
            UpdateCapacityStatistics(capacity, freeSpace, volumeId);
        }

        /// <summary>
        /// Updates the capacity statistics of the specified volume
        /// </summary>
        /// <param name="capacity">The updated volume capacity</param>
        /// <param name="freeSpace">The updated volume freeSpace</param>
        /// <param name="volumeId">The volume Id to update</param>
        private void UpdateCapacityStatistics(long capacity, long freeSpace, int volumeId)
        {
            // The percentage is computed from the two converted GB values, not from the raw byte
            // counts.
            long capacityInGBs = MathUtils.BytesToGBytes(capacity);
            long freeSpaceInGBs = MathUtils.BytesToGBytes(freeSpace);
            long freeSpacePercentage = MathUtils.GetPercentage(freeSpaceInGBs, capacityInGBs);
            // Each of the three metrics is keyed by the volume id, so repeated calls overwrite the
            // same volume's values.
            CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricType.VolumeCapacity, capacityInGBs, volumeId);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricType.VolumeFreeSpace, freeSpaceInGBs, volumeId);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricType.VolumeFreeSpacePercent, freeSpacePercentage, volumeId);
        }

        /**
         * Gets a volume by id.
         * @param volumeId The id of the volume
         * @return the Volume found or null if none was
         * @throws DataAccessException if something went wrong
         */
        public Volume GetVolume(ISession session, int volumeId)
        {
            // NHibernate's Get returns null when no volume has this id.
            return session.Get<Volume>(volumeId);
        }

        public VolumeWithCvdCount GetVolumeWithCvdCount(ISession session, int volumeId)
        {
            return session.Get<VolumeWithCvdCount>(volumeId);
        }


        /// <summary>
        /// Resolves the volume through its CVD and returns null when the CVD, or its volume
        /// reference, is missing.
        /// </summary>
        public Volume GetVolume(ISession session, PvdId cvdId)
        {
            Pvd cvd = this.GetCvd(session, cvdId, true);
            if (cvd == null)
            {
                return null;
            }

            // The CVD's Volume reference may be a lazy proxy and is used here only for its id.
            Volume proxy = cvd.Volume;
            if (proxy == null)
            {
                return null;
            }
            Volume volume = session.Get<Volume>(proxy.Id);
            // Get loads the volume, or initialises the session's existing proxy for it. Unproxy
            // then returns the underlying Volume object instead of the proxy.
            return (Volume)session.GetSessionImplementation().PersistenceContext.Unproxy(volume);
        }

        /// <summary>
        /// Gets All volumes
        /// </summary>
        public IList<Volume> GetAllVolumes(ISession session)
        {
            return session.CreateCriteria(typeof (Volume)).List<Volume>();
        }

        public Guid GetStorageGuid(ISession session)
        {
          // Reads the storage GUID from the ServerParam row keyed 'GUID'. With no such row,
          // result[0] throws; a value that is not a GUID makes the Guid constructor throw.
          IList<string> result = session.CreateSQLQuery("SELECT [Value] from ServerParam where [Key] = 'GUID'").List<string>();
          return new Guid(result[0]);
        }

        public void UpdateAdGroups(ISession s, ContainerId containerId, string activeDirectoryGroups)
        {
            // LockMode.Upgrade takes an update lock on the container row, so concurrent group
            // updates for the same container wait on each other inside their transactions. The
            // left outer join still returns a container that has no AD groups yet.
            Container containerWithLock = s.CreateCriteria(typeof(Container))
                .Add(Restrictions.Eq("id", containerId.Id))
                .SetLockMode(LockMode.Upgrade)
                .CreateCriteria("AdGroups", "AdGroups", JoinType.LeftOuterJoin)
                .UniqueResult<Container>();

            UpdateAdGroups(s, containerWithLock, activeDirectoryGroups);
        }

        private static void UpdateAdGroups(ISession s, Container container, string activeDirectoryGroups)
        {
            // A null string means leave the groups unchanged. Any other string, even an empty one,
            // is parsed and replaces the current set.
            if (activeDirectoryGroups == null)
                return;

            logger.DebugFormat("Updating AD groups for device {0}: '{1}'", container.ContainerId.Id, activeDirectoryGroups);

            var newGroups = AdParser.Parse(activeDirectoryGroups);
            // GetGroupsToRemove also removes from newGroups the groups already linked. From here
            // on, newGroups holds only groups to add, so this call has to come before the add
            // loop.
            var oldGroups = GetGroupsToRemove(container, newGroups);

            IList<AdGroup> addedGroups = new List<AdGroup>();
            foreach (var groupToAdd in newGroups)
            {
                // Each group to add becomes a persistent AdGroup, either an existing row or a
                // newly saved one. A null result after the retries are used up skips that group.
                var group = SafeAddOrRetrieveGroup(s, groupToAdd);
                if(group == null)
                    continue;

                logger.TraceFormat("Adding new AD group {0}", group);
                addedGroups.Add(group);
            }
            // Flushes the group inserts before any container link refers to them.
            s.Flush();

            foreach (var addedGroup in addedGroups)
            {
                container.AdGroups.Add(addedGroup);
            }
            // Flushes the new container links before the stale links are removed.
            s.Flush();

            foreach (var removedGroup in oldGroups)
            {
                container.AdGroups.Remove(removedGroup);
            }
            // Flushes the link removals before groups without containers are deleted below.
            s.Flush();

            foreach (var removedGroup in oldGroups)
            {
                // A group is deleted only when its Containers collection is empty, so groups still
                // used by other containers stay.
                if (removedGroup.Containers.Count == 0)
                {
                    logger.TraceFormat("Removing unused AD group {0}", removedGroup);
                    s.Delete(removedGroup);
                }
            }
        }

        private static AdGroup AddOrRetrieveGroup(ISession s, AdGroup newGroup)
        {
            // A group counts as existing only if all five fields match. The matching rows are read
            // with an update lock, and the first match is used when there are several.
            IList<AdGroup> existingGroups = s.CreateCriteria(typeof(AdGroup))
                .Add(Restrictions.Eq("name", newGroup.Name))
                .Add(Restrictions.Eq("fullName", newGroup.FullName))
                .Add(Restrictions.Eq("organizationalUnit", newGroup.OrganizationalUnit))
                .Add(Restrictions.Eq("fullOrganizationalUnit", newGroup.FullOrganizationalUnit))
                .Add(Restrictions.Eq("domain", newGroup.Domain))
                .SetLockMode(LockMode.Upgrade)
                .List<AdGroup>();
            
            AdGroup group;
            if (existingGroups.Count == 0)
            {
                // The immediate flush makes the insert run here, so a database failure shows up as
                // an exception inside the retry loop of SafeAddOrRetrieveGroup.
                s.Save(newGroup);
                s.Flush();
                group = newGroup;
            }
            else
            {
                group = existingGroups[0];
            }

            return group;
        }

        private static AdGroup SafeAddOrRetrieveGroup(ISession s, AdGroup newGroup)
        {
            // At most three attempts, one second apart. After the third database failure this returns
            // null and the caller skips the group, so the device ends up without it.
            int retries = 3;

            // The count is logged before it is decremented, so the logs show 3, 2 and 1. The sleep
            // also runs after the last failure, so three failures take about three seconds.
            // Exceptions other than ADOException are not caught and leave at once.
            do
            {
                try
                {
                    return AddOrRetrieveGroup(s, newGroup);
                }
                catch (ADOException)
                {
                    logger.DebugFormat("Failed inserting AD groups. Retries left: {0}", retries);
                    Thread.Sleep(1000);
                    retries--;
                }
            } while (retries > 0);
            return null;
        }

        /// <summary>
        /// Splits the container's current groups by checking each one against newGroups. Example:
        /// the container has {A, B} and newGroups is {B, C}. B is removed from newGroups, leaving
        /// {C} to add, and {A} is returned for removal. The caller's collection is changed in
        /// place.
        /// </summary>
        private static IEnumerable<AdGroup> GetGroupsToRemove(Container container, ICollection<AdGroup> newGroups)
        {
            IList<AdGroup> removedGroups = new List<AdGroup>();

            foreach (var group in container.AdGroups)
            {
                if (newGroups.Contains(group))
                {
                    newGroups.Remove(group);
                }
                else
                {
                    removedGroups.Add(group);
                }
            }

            return removedGroups;
        }

        public int ColumnLength(ISession session, string tableName, string columnName)
        {
            // The lookup filters only by table and column name, with no schema. If several tables
            // share the name, the first row returned wins.
            string sSQLSelect = "SELECT CHARacter_maximum_length 'Maximum Length' FROM information_schema.columns " +
                "WHERE table_name = :tableName and column_name = :columnName";

            ISQLQuery query = session.CreateSQLQuery(sSQLSelect);
            query.SetString("tableName", tableName);
            query.SetString("columnName", columnName);
            IList list = query.List();

            // Returns -1 when no column matches. SQL Server also reports -1 as the maximum length
            // of a max-size column, so the two cases give the same value.
            if (list != null && list.Count > 0)
            {
                return (int)list[0];
            }
            return -1;
        }

      /// <summary>
      /// Gets all the Container with Obsolete=true and Attributes=NONE
      /// </summary>
      /// <param name="session">Session object</param>
      public IList<Container> GetObsoleteConnectedContainers(ISession session)
      {
        // Matches containers whose attributes equal ContainerState.Connected, cast to long for the
        // comparison, and that are also flagged obsolete.
        return session.CreateCriteria(typeof (Container)).
          Add(Restrictions.Eq("attributes",(long)ContainerState.Connected)).
          Add(Restrictions.Eq("obsolete",true)).List<Container>();
      }

        /// <summary>
        /// Loads containers without their objects and without row locks.
        /// </summary>
        public IList<Container> GetContainers(ISession session, IEnumerable<ContainerId> containerIds)
        {
            return GetContainers(session, containerIds, false);
        }

        /// <summary>
        /// Same lookup, but joins in containerObjects and takes update locks on the rows.
        /// </summary>
        public IList<Container> GetContainersWithObjects(ISession session, IEnumerable<ContainerId> containerIds)
        {
            return GetContainers(session, containerIds, true);
        }

        public Container GetContainerWithObjects(ISession session, ContainerId containerId)
        {
            // Wraps the single id in a list so it can share the batched query. Returns null when
            // nothing is found.
            var result = GetContainers(session, new List<ContainerId>() {containerId}, true);
            if (result == null || result.Count == 0)
                return null;

            return result[0];
        }

        private static IList<Container> GetContainers(ISession session, IEnumerable<ContainerId> containerIds, bool withObjects)
        {

            // The key selector reduces each ContainerId to its long Id before the ids are batched
            // into the InG restriction.
            return RunLogicalInOperatorQuery<Container, long, ContainerId>(session, containerIds,
                x => x.Id,
                (ids, s) =>
                    {
                        var criteria = s.CreateCriteria(typeof(Container));
                        // Only the with-objects path eager-joins containerObjects and takes an
                        // upgrade lock, which keeps the rows locked until the transaction ends.
                        if (withObjects)
                            criteria.SetFetchMode("containerObjects", FetchMode.Join).SetLockMode(LockMode.Upgrade);
                        criteria.Add(Restrictions.InG("id", ids));
                        return criteria.List<Container>();
                    }
            );
        }

        /// <summary>
        /// Sets the volume PendingRestoreToken
        /// </summary>
        /// <param name="pvdId"></param>
        /// <param name="token"></param>
        public void SetPendingRestoreToken(ISession session, PvdId pvdId, string token)
        {
            // Load returns a proxy without querying. Setting the token loads the row, and
            // NHibernate throws ObjectNotFoundException at that point if the id does not exist.
            var cvd = session.Load<Pvd>(pvdId.Id);
            cvd.PendingRestoreToken = token;
        }

        /// <summary>
        /// Returns the server's UTC time.
        /// </summary>
        public DateTime GetSystemUtcTime(ISession session)
        {
            // GETUTCDATE returns the database server's clock, not the application host's.
            var timeList = session.CreateSQLQuery("select GETUTCDATE()").List<DateTime>();
            return timeList[0];
        }

        public Entities.Driver GetDriverByLogicalId(ISession s, Signature signature)
        {
            // Looks up by the logical-id column pair rather than the signature column pair. The
            // same first-match-or-null rule applies.
            return GetDriver(s, signature, "logicalIdHigh", "logicalIdLow");
        }

        public ICriteria ListDrivers(ISession session)
        {
            return session.CreateCriteria(typeof (Driver));
        }

        public ICriteria ListWebReportContainers(ISession session)
        {
            return session.CreateCriteria(typeof (WebReportContainer));
        }

        public ICriteria ListWebReportInstance(ISession session)
        {
            return session.CreateCriteria(typeof (Report));
        }

        public IList<Driver> GetAllDrivers(ISession session)
        {
            return ListDrivers(session).List<Driver>();
        }

        public bool HasDrivers(ISession session)
        {
            // Counts the drivers without loading them.
            return Count(ListDrivers(session)) > 0;
        }

        public Driver GetDriverBySignature(ISession s, Signature signature)
        {
            return GetDriver(s, signature, "signatureHigh", "signatureLow");
        }

        /// <summary>
        /// The high and low halves of the signature are matched against the given column pair. The
        /// first matching driver is returned, or null if none match.
        /// </summary>
        private Driver GetDriver(ISession s, Signature signature, string high, string low)
        {
            IList<Driver> drivers = ListDrivers(s)
                .Add(Restrictions.Eq(high, signature.High))
                .Add(Restrictions.Eq(low, signature.Low))
                .List<Driver>();
            
            if (drivers.Count > 0)
                return drivers[0];

            return null;
        }

        public IList<Assignment> CancelTasksLayerAssignments(ISession session,
            IEnumerable<TaskId> taskIds)
        {
            // TaskId values become int ids matched against task.id. Only open (non-obsolete)
            // assignments are picked, with their associations fetched in the same query.
            IList<Assignment> assignmentsToCancel = RunLogicalInOperatorQuery<Assignment, int, TaskId>(session, taskIds,
                x => x.Id,
                (ids, s) => GetOpenAssignmentCriteria(session)
                                .SetFetchMode("baseImage", FetchMode.Join)
                                .SetFetchMode("pvd", FetchMode.Join)
                                .SetFetchMode("container", FetchMode.Join)
                                .SetFetchMode("task", FetchMode.Join)
                                .Add(Restrictions.InG("task.id", ids)).List<Assignment>()
                );

            // The same list that was passed to the cancellation handler is returned, so callers
            // see the assignments that were cancelled.
            HandleAssignmentCancellation(session, assignmentsToCancel);
            return assignmentsToCancel;
        }

        /// <summary>
        /// Set and reset share this method: a value stores the token, null clears it. The change is
        /// written when the session flushes.
        /// </summary>
        private void SetResetSysReportToken(ISession session, ContainerId containerId, long? sysReportToken)
        {
            Container sdsContainer = GetContainer(session, containerId);
            sdsContainer.SysreportToken = sysReportToken;

        }
        public void SetSysReportToken(ISession session, ContainerId containerId, long sysReportToken)
        {
            SetResetSysReportToken(session, containerId, sysReportToken);
        }

        public void ResetSysReportToken(ISession session, ContainerId containerId)
        {
            SetResetSysReportToken(session, containerId, null);
        }

        public string[] GetFolderPaths(ISession session, ICollection<Folder> folders)
        {
            // Null or empty input gives an empty array, never null.
            string[] folderPaths = new string[0];

            if (folders != null && folders.Count > 0)
            {
                int index = 0;
                folderPaths = new string[folders.Count];

                foreach (var folder in folders)
                {
                    // Paths follow the collection's enumeration order. Each path costs one Get per
                    // ancestor level.
                    folderPaths[index] = GetFolderPath(session, folder.FolderId);
                    index++;
                }
            }

            return folderPaths;
        }

        public FolderId CreateOrGetFolderByPath(ISession session, string path, FolderId parentId)
        {
            // Ends the recursion: an empty path resolves to the folder reached so far, or to
            // parentId itself on the first call.
            if (String.IsNullOrEmpty(path))
                return parentId;

			string folderName;
            string childFoldersPath;
            // Takes off one backslash-separated segment per call. Example: "A\B" with a null
            // parent finds or creates root folder "A", then recurses with "B" under it, then with
            // "" and returns B's id. A trailing backslash, as in "A\", ends with "A".
            int len = path.IndexOf("\\");
            if (len == -1)
            {
                folderName = path;
                childFoldersPath = "";
            }
            else
            {
                folderName = path.Substring(0, len);
                childFoldersPath = path.Substring(len + 1, path.Length - len - 1);
            }

            ICriteria criteria = session.CreateCriteria(typeof(Folder)).Add(Restrictions.Eq("name", folderName));
			// A null parent matches root folders only. If several siblings share the name, the
			// first one returned is reused.
			criteria.Add(parentId == null
                ? Restrictions.IsNull("parent") : Restrictions.Eq("parent", parentId.Id));
            IList<Folder> folders = criteria.List<Folder>();
            if (folders.Count > 0)
            {
                return CreateOrGetFolderByPath(session, childFoldersPath, folders[0].FolderId);
            }
            
            // When the segment is missing it is created under the current parent, and the walk
            // continues from the new folder.
            FolderId newParent = AddFolder(session, folderName, parentId).FolderId;
            return CreateOrGetFolderByPath(session, childFoldersPath, newParent);
        }

        public Folder AddFolder(ISession session, String name, FolderId parentId)
		{
            Folder newFolder = new Folder();
            newFolder.Name = name;
			if (parentId != null)
			{
				// Root folders keep a null Parent; GetFolderPath relies on this to stop.
				newFolder.Parent = parentId;
			}
			session.Save(newFolder);

            //Update all profiles that have the parent folder in the profile
            if (parentId != null)
            {
                // Adds the new folder to every profile that already contains its parent folder, so
                // profiles that include a folder also get its new subfolders.
                UpdateParentProfiles(session, newFolder, parentId);
            }

            return newFolder;
		}

	    private static void UpdateParentProfiles(ISession session, Folder folder, FolderId parentId)
        {
            // The join can return a profile once per matching folder row. The distinct transformer
            // collapses these, so each profile gets the new folder added once.
            IList<Profile> foundProfiles = session.CreateCriteria(typeof(Profile))
                .CreateAlias("Folders", "folders", JoinType.LeftOuterJoin)
                .SetResultTransformer(new DistinctRootEntityResultTransformer())
                .Add(Restrictions.Eq("folders.id", parentId.Id))
                .List<Profile>();
            foreach (var profile in foundProfiles)
            {
                profile.Folders.Add(folder);
            }
        }
        
        /// <summary>
        /// Builds the path from the root down with backslashes, the same separator
        /// CreateOrGetFolderByPath splits on. Example: root "A" with child "B" gives "A\B", and a
        /// null id gives "".
        /// </summary>
        private static string GetFolderPath(ISession session, FolderId folderId)
        {
			if (folderId == null)
                return "";

            Folder folder = session.Get<Folder>(folderId.Id);
            if (folder.Parent == null)
                return folder.Name;

            return GetFolderPath(session, folder.Parent) + "\\" + folder.Name;
        }

		/// <summary>
		/// Gets volumes by ids
		/// </summary>
		public IList<Volume> GetVolumes(ISession session, IEnumerable<int> volumeIds)
		{
			// Volume ids are used as they are as the batch key, and each batch runs on the session
			// handed to the lambda.
			return RunLogicalInOperatorQuery<Volume, int, int>(session, volumeIds, x => x,
				(ids, s) =>
				{
				    var criteria = s.CreateCriteria(typeof (Volume));
					criteria.Add(Restrictions.InG("id", ids));
					return criteria.List<Volume>();
				});
		}

        private Version GetServerVersion()
        {
            // The version of the assembly that contains this code, not a value from the database.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

		/**
 	 * Registers a server to the database.
 	 * If the re-register flag is set to true, then the IDs of the already
 	 * existing containers will be re-used.
 	 * 
 	 * @param serverGuid the server's GUID
 	 * @param name the server's name
 	 * @param reregister true to re-register, false otherwise
 	 * @return the server ID to be used as an identifier.
 	 * @throws DataAccessException if something went wrong
 	 */
	    public int RegisterManagementServer(ISession session, Guid serverGuid, string name, bool reregister, IEventLogger eventLogger)
	    {
	        // The management server registers with the systemVersion value stored in the database,
	        // not with a version the caller passes in.
	        var mgmtVersionInDb = GetServerConfigParam(session, "systemVersion");
            string mgmtVersion = mgmtVersionInDb.Value;
            logger.InfoFormat("mgmt version in DB: {0}", mgmtVersion);
            return RegisterServer(session, serverGuid, name, true, reregister, eventLogger, mgmtVersion);
	    }

        /// <summary>
        /// A regular (non-management) node registers with the version its caller supplies.
        /// </summary>
        public int RegisterServer(ISession session, Guid serverGuid, string name, bool reregister, IEventLogger eventLogger, string version)
        {
            return RegisterServer(session, serverGuid, name, false, reregister, eventLogger, version);
        }

        private int RegisterServer(ISession session, Guid serverGuid, string name, bool management, bool reregister, IEventLogger eventLogger, string version)
        {
            // The reregister flag chooses between re-registering an existing server and
            // registering a new one. Both paths return the ServerNode whose ID is handed back.
            ServerNode server = reregister
                                    ? SafeReregisterExistingServer(session, serverGuid, management, eventLogger, version)
                                    : SafeRegisterNewServer(session, serverGuid, management, eventLogger, version);

            // The name is set on the returned node after registration, not passed to either
            // registration path.
            server.Server = name;
            logger.InfoFormat("Server-id is {0}", server.ID);
            return server.ID;
        }
	}
}
