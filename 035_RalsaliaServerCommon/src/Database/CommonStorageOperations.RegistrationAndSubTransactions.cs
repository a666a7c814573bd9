using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// This storage class implements generic storage operations that are not Server-type specific.
    /// </summary>
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        #region Server Related Functions

        /// <summary>
        /// Registers a new server to the system, and checks if this is a re-registration attempt.
        /// </summary>
        /// <param name="session">Database access object.</param>
        /// <param name="serverGuid">Server GUID.</param>
        /// <param name="management">Is this is a Management server?</param>
        /// <param name="eventLogger">An object used to log events.</param>
        /// <param name="version">The version of the registered server</param>
        /// <returns>The registered server identifier in the DB.</returns>
        private ServerNode SafeRegisterNewServer(ISession session, Guid serverGuid, bool management, IEventLogger eventLogger, string version)
        {
            logger.InfoFormat("Reregistering a new server - management={0}, guid={1}, version={2}", management, serverGuid, version);

            // First check whether this is a known server. If it is known, update existing entry.
            ServerNode existingServer = GetObsoleteServerNodeByGuid(session, serverGuid);
            // Obsolete nodes are looked up before active ones, so a GUID with an obsolete entry
            // reuses that entry.
            if (existingServer != null)
            {
                logger.WarnFormat("Found a non-active server in the database - using it (but it's not consistent with local information that the server is not registered)");
                // A change of server type is rejected before anything is saved, so the stored node
                // keeps its old type and version.
                if (existingServer.Management != management)
                {
                    logger.WarnFormat("Failed to reregister server, since it has changed its type (before: management={0}, now: management={1}", existingServer.Management, management);
                    throw new Registration.ServerRegistrationException(serverGuid, management);
                }

                existingServer.Version = version;
                session.Save(existingServer);
            }
            else
            {
                logger.DebugFormat("Couldn't find a non-active server in the database, try to find an active server");
                existingServer = GetServerNodeByGuid(session, serverGuid);

                if (existingServer == null) // Server is not in the database - new server.
                {
                    logger.DebugFormat("Couldn't find an active server in the database, registering a new server");
                    existingServer = RegisterNewServer(session, serverGuid, management, version);
                }
                else // Server is registered, but supposedly not running, since it is reregistering!
                {
                    logger.WarnFormat("Found an existing active server in the database - using it (but it's not consistent with local information that the server is not registered)");
                    if (existingServer.Management != management)
                    {
                        logger.WarnFormat("Failed to reregister server, since it has changed its type (before: management={0}, now: management={1}", existingServer.Management, management);
                        throw new Registration.ServerRegistrationException(serverGuid, management);
                    }
                    existingServer.Version = version;
                    session.Save(existingServer);
                }
            }

            // The event carries this process's own server version, not the version passed in by
            // the registering node.
            eventLogger.ReportAndLogEvent(null, null, null, null, EventSeverity.Info, ServerEventMajorCode.SERVER_LOADED, ServerEventMinorCode.SERVER_DETAILS, GetServerVersion().ToString());

            // Marking other nodes as mismatched only happens when a management server registers,
            // and it uses that server's version as the reference.
            UpdateServersInVersionMismatch(session, management, version);

            // The node is already in the session after Save, so clearing Obsolete is written at
            // flush. It applies to all three branches.
            existingServer.Obsolete = false;

            return existingServer;
        }

        private ServerNode RegisterNewServer(ISession session, Guid serverGuid, bool management, string version)
        {
            string serverSystemVersion = GetServerConfigParam(session, "systemVersion").Value;

            ServerNode node = CreateServerNode(serverGuid, management, version);
            // Only non-management nodes are compared with the stored system version. A management
            // node always starts DOWN. The comparison is an exact, case-sensitive string match,
            // and a null version throws.
            if (!management && !version.Equals(serverSystemVersion))
            {
                node.Up = ServerNodeStatus.VersionMismatch;
            }

            logger.InfoFormat("Registering a new server - management={0}, guid={1}", management, serverGuid);

            session.Save(node);
            return node;
        }

        /// <summary>
        /// Goes over the server nodes in DB, and update their up status
        /// to 'VERSION_MISMATCH' if the server version doesn't match 
        /// the response node version.
        /// </summary>
        /// <param name="session">Current session with DB.</param>
        /// <param name="management">True if the node we're updating is a response node.</param>
        /// <param name="version">The current response node version.</param>
        private void UpdateServersInVersionMismatch(ISession session, bool management, string version)
        {
            if (management)
            {
                var response = GetVersionMismatchedServers(session, version);
                foreach (var server in response)
                {
                    logger.TraceFormat("Setting server {0} up status as version mismatch", server.Server);
                    // Nodes are only ever set to mismatch here. A node whose version now matches
                    // is not restored to another status.
                    server.Up = ServerNodeStatus.VersionMismatch;
                    session.Update(server);
                }
            }
        }

        /// <summary>
        /// Queries for nodes with version different that the given version.
        /// </summary>
        /// <param name="session">Current session with DB.</param>
        /// <param name="version">Query nodes with version different than this.</param>
        /// <returns>List of mismatched version nodes.</returns>
        private IList<ServerNode> GetVersionMismatchedServers(ISession session, string version)
        {
            ICriteria c = session.CreateCriteria(typeof(ServerNode));
            // This is a SQL inequality, so nodes with a NULL version are not matched. Obsolete
            // nodes are skipped as well.
            c.Add(Restrictions.Not(Restrictions.Eq("version", version)))
                .Add(Restrictions.Eq("obsolete", false));

            var criteriaAsEnumerable = c.List().Cast<ServerNode>();

            return criteriaAsEnumerable.ToList();
        }

        /// <summary>
        /// Registers a new or an existing Gateway-Server.
        /// If the server is new - adds it to DB. If it is an existing server - updates it.
        /// </summary>
        /// <param name="session">Database access object.</param>
        /// <param name="node">Node that was sent to the management server.</param>
        /// <returns>The registered server identifier in the DB.</returns>
        public int RegistGatewayServer(ISession session, GatewayServerNode node)
        {
            logger.InfoFormat("Registering a new gateway server - addr={0}, guid={1}", node.Server, node.Guid);
            // The returned ID is the one the node holds after Save.
            session.Save(node);

            return node.ID;
        }

        /// <summary>
        /// This follows the same lookup order and type check as SafeRegisterNewServer. Behavior
        /// changes here should be kept in step with that method.
        /// </summary>
        private ServerNode SafeReregisterExistingServer(ISession session, Guid serverGuid, bool management, IEventLogger eventLogger, string version)
        {
            logger.InfoFormat("Reregistering a non-active server - management={0}, guid={1}", management, serverGuid);
            var  existingServer = GetObsoleteServerNodeByGuid(session, serverGuid);
            if (existingServer != null)
            {
                logger.InfoFormat("Found a non-active server in the database");
                if (existingServer.Management != management)
                {
                    logger.WarnFormat("Failed to reregister server, since it has changed its type (before: management={0}, now: management={1})", existingServer.Management, management);
                    throw new Registration.ServerRegistrationException(serverGuid, management);
                }

                existingServer.Version = version;
                session.Save(existingServer);
            }
            else
            {
                logger.InfoFormat("Couldn't find a non-active server in the database, try to find an active server");
                existingServer = GetServerNodeByGuid(session, serverGuid);

                if (existingServer == null)
                {
                    // Server is not in the database - new server.
                    logger.InfoFormat("Couldn't find an active server in the database, registering a new server");
                    existingServer = RegisterNewServer(session, serverGuid, management, version);
                }
                else
                {
                    logger.WarnFormat("Found an existing active server in the database - using it (but it's not consistent with local information that the server is not active)");
                    // Reusing an active entry with a different type is refused, just as for
                    // obsolete entries.
                    if (existingServer.Management != management)
                    {
                        logger.WarnFormat("Failed to reregister server, since it has changed its type (before: management={0}, now: management={1})", existingServer.Management, management);
                        throw new Registration.ServerRegistrationException(serverGuid, management);
                    }

                    existingServer.Version = version;
                    session.Save(existingServer);
                }
            }

            eventLogger.ReportAndLogEvent(null, null, null, null, EventSeverity.Info, ServerEventMajorCode.SERVER_LOADED, ServerEventMinorCode.SERVER_DETAILS, GetServerVersion().ToString());

            UpdateServersInVersionMismatch(session, management, version);

            existingServer.Obsolete = false;

            return existingServer;
        }

        /// <summary>
        /// Creates a new server node.
        /// Note: when adding a new field to this method, it is prefered to add it as a field in Server_Node table (in DB),
        /// and not use the Params field.
        /// </summary>
        /// <param name="serverGuid">Unique server identifier.</param>
        /// <param name="management">Is this a management server?</param>
        /// <param name="version">server version</param>
        /// <returns>The newly created server node.</returns>
        private static ServerNode CreateServerNode(Guid serverGuid, bool management, string version)
        {
            // Up starts as DOWN. RegisterNewServer may change it to VERSION_MISMATCH before the
            // node is saved.
            var serverNode = new ServerNode()
            {
                Guid = serverGuid.ToString(),
                Obsolete = false,
                Time = null,    // Set at startup.
                Server = String.Empty,  // Set at startup.
                Management = management,
                MaxConnections = 1500,
                Up = ServerNodeStatus.Down,
                BindAddress = String.Empty,    // Set at startup.
                BindPort = 8000,    // Set at startup.
                UseSslTransport = false,    // Set at startup.
                Version = version          // Set at startup.
            };

            return serverNode;
        }


        #endregion

        #region CVD Functions

        public void UpdateCvdUsers(ISession session, PvdId pvdId, UserProfile[] newProfiles)
        {
            // Get returns null for an unknown id, and GetCvdUserProfiles then dereferences it. The
            // Pvd must exist.
            Pvd cvdFromDb = session.Get<Pvd>(pvdId.Id);
            
            var existingCvdUserProfiles = GetCvdUserProfiles(cvdFromDb);
            // A null profile array yields an empty dictionary. The merge then deletes every
            // existing profile of this CVD, bindings included.
            var newCvdUserProfiles = CreateNewCvdUserProfiles(pvdId, newProfiles);

            MergeUserProfiles(session, existingCvdUserProfiles, newCvdUserProfiles);
        }

        private static void MergeUserProfiles(ISession session, IDictionary<string, CvdUserProfile> oldCvdUserProfiles, IDictionary<string, CvdUserProfile> newCvdUserProfiles)
        {
            // first pass, remove profiles that aren't in the new profiles
            foreach (var kvp in oldCvdUserProfiles)
            {
                // Profiles are matched by SID, not by user name. A renamed user with the same SID
                // is updated in place, while a new SID is added as a new row.
                if (!newCvdUserProfiles.ContainsKey(kvp.Key))
                {
                    DeleteUserProfile(session, kvp.Value);
                }
            }

            // second pass or merge. Update the value if needed or generate a new one
            CvdUserProfile existingProfile;
            foreach (var kvp in newCvdUserProfiles)
            {
                if (oldCvdUserProfiles.TryGetValue(kvp.Key, out existingProfile))
                {
                    UpdateIfNeeded(session, existingProfile, kvp.Value);
                }
                else
                {
                    AddUserProfile(session, kvp.Value);
                }
            }
        }

        private static void UpdateIfNeeded(ISession session, CvdUserProfile existingProfile, CvdUserProfile newProfile)
        {
            if (ProfileWasUpdated(newProfile, existingProfile))
            {
                // Only LocalUserName and ProfileInfo are copied. ActivationUserName and
                // ActivationSid survive a profile update. The entity comes from the session, so
                // the change is written on flush without an explicit Update.
                var dbProfile = session.Get<CvdUserProfile>(existingProfile.Id);
                dbProfile.LocalUserName = newProfile.LocalUserName;
                dbProfile.ProfileInfo = newProfile.ProfileInfo;
            }
        }

        private static void AddUserProfile(ISession session, CvdUserProfile profile)
        {
            logger.DebugFormat("Adding user profile: {0}", profile);
            session.Save(profile);
        }

        private static void DeleteUserProfile(ISession session, CvdUserProfile profile)
        {
            logger.DebugFormat("Deleting user profile: {0}", profile);
            session.Delete(profile);
        }

        private static bool ProfileWasUpdated(CvdUserProfile newProfile, CvdUserProfile existingProfile)
        {
            // ProfileInfo is the serialized string. Any difference in the serialized text counts
            // as an update, even when the decoded content is equal.
            return newProfile.LocalUserName != existingProfile.LocalUserName || newProfile.ProfileInfo != existingProfile.ProfileInfo;
        }

        public IList<CvdUserProfile> FetchCvdUsers(ISession session, PvdId cvdId)
        {
            ICriteria c = session.CreateCriteria(typeof(CvdUserProfile));
            c.Add(Restrictions.Eq("pvdId", cvdId.Id));

            return c.List<CvdUserProfile>();
        }
        
        public void UpdateCvdUserBinding(ISession session, PvdId cvdId, CvdUserBinding binding, string webAccessUserSid)
        {
            ICriteria c = session.CreateCriteria(typeof(CvdUserProfile))
                .Add(Restrictions.Eq("pvdId", cvdId.Id))
                .Add(Restrictions.Eq("localSid", binding.LocalUserSid));
            // UniqueResult throws when more than one profile matches this CVD and local SID. At
            // most one row per pair is expected.
            CvdUserProfile cvdUserProfileFromDb = c.UniqueResult<CvdUserProfile>();

            if (cvdUserProfileFromDb != null)
            {
                CvdUserProfile profile = session.Get<CvdUserProfile>(cvdUserProfileFromDb.Id);
                profile.ActivationUserName = binding.WebAccessUser;
                profile.ActivationSid = webAccessUserSid;
                logger.TraceFormat("Updated existing profile: {0}", profile);
                session.Update(profile);
            }
            else
            {
                // When no synced profile exists yet for this SID, a row is created from the
                // binding alone. Its ProfileInfo is empty until the next profile sync fills it.
                CvdUserProfile profile = new CvdUserProfile(cvdId, binding.LocalUserSid, binding.LocalUser, webAccessUserSid, binding.WebAccessUser, String.Empty);
                session.Save(profile);  // It will be flushed and commited later by the method caller.
                logger.TraceFormat("Creating new user profile: {0}", profile);
            }
        }

        private static Dictionary<string, CvdUserProfile> GetCvdUserProfiles(Pvd pvd)
        {
            Dictionary<string, CvdUserProfile> existingCvdUserProfiles = new Dictionary<string, CvdUserProfile>();

            if (pvd.Users != null)
            {
                foreach (var cvdUserProfile in pvd.Users)
                {
                    var user = cvdUserProfile;
                    // Dictionary.Add throws if two stored profiles share a LocalSid. The merge
                    // therefore requires at most one profile per SID and CVD.
                    existingCvdUserProfiles.Add(user.LocalSid, user);
                }
            }
            return existingCvdUserProfiles;
        }

      
        private static Dictionary<string, CvdUserProfile> CreateNewCvdUserProfiles(PvdId pvdId, IEnumerable<UserProfile> newProfiles)
        {
            Dictionary<string, CvdUserProfile> newCvdUserProfiles = new Dictionary<string, CvdUserProfile>();

            if (newProfiles == null)
            {
                return newCvdUserProfiles;
            }

            foreach (var userProfile in newProfiles)
            {
                var profileInfo = UserProfileInfo.CreateFromUserProfile(userProfile);

                var profileInfoSerialized = UserProfileInfoSerializer.Serialize(profileInfo);
                // A duplicate Sid in the incoming profiles throws here, before anything is deleted
                // or saved. New rows start with empty activation fields, so a binding must be
                // applied separately.
                newCvdUserProfiles.Add(userProfile.Sid, new CvdUserProfile(pvdId, userProfile.Sid, userProfile.UserName, string.Empty, string.Empty, profileInfoSerialized));
            }
            
            return newCvdUserProfiles;
        }

        private static void ClearCvdUsers(ISession session, Pvd pvd)
        {
            if (pvd.Users != null)
            {
                foreach (var cvdUserProfile in pvd.Users)
                {
                    session.Delete(cvdUserProfile);
                }
            }
        }

        #endregion  // CVD Functions

        #region Container Related Functions

        public IList<Folder> GetFolders(ISession session, IEnumerable<FolderId> folderIds)
        {
            return RunLogicalInOperatorQuery(session, folderIds, x => x.Id,
                (ids, s) =>
                {
                    ICriteria c = s.CreateCriteria(typeof(Folder));
                    c.Add(Restrictions.InG("id", ids));

                    return c.List<Folder>();
                }
                );
        }

        /// <summary>
        /// This creates a criteria that can be run to get all the Containers (CVD, CVA, FOLDER, OPAQUE_LAYER) filtered by their
        /// type by default, and, if directed by the input params, filtered also by their management server (relevant
        /// to CVA and FOLDER containers) and by the BR they belong to (relevant for PvdS and FOLDER). One can add more
        /// constraints to the returned ICriteria.
        /// The special properties of this query are that it takes care of special proprieties of the container, basing on
        /// their type (via the type paramater), and it does not return more than one Container for every requested Container ID.
        /// Actually, this method only creates the criteria and returs it, but DOES NOT run it.
        /// </summary>
        /// <param name="session">The Session through which it runs the query.</param>
        /// <param name="type">The container type (predefined CVD, CVA, FOLDER)</param>
        /// <param name="includeBr">False if the query should not filter properties connected with the BR (it might thus return BR-related containers, if they exist, too).</param>
        /// <returns>The created criteria. If the criteria has the Branch-reflector alias, this is its alias name (additional aliases can be added as usual). These aliases can be used in queries involving properties of the related objects.</returns>
        public ICriteria ListDbContainersFiltered(ISession session, ContainerType type, bool includeBr)
        {
            // A left outer join keeps containers that have no server node. An inner join would
            // drop them.
            ICriteria cont = ListDbContainers(session, type)
                .CreateAlias("serverNode", "serverNode", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            // Callers that add restrictions on "branchReflector" must pass includeBr true, or the
            // alias does not exist.
            if (includeBr)
                cont.CreateAlias("branchReflector", "branchReflector", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            return cont;
        }

        public ICriteria ListConnectedContainers(ISession session)
        {
            ICriteria c = ListDbContainers(session, ContainerType.Valid)
                .Add(Restrictions.Eq("attributes", 0L));
            return c;
        }

        /// <summary>
        /// Returns all the container ids maching the given profile and limited to the given list of ids.
        /// </summary>
        public IList<ContainerId> FilterContainersMatchingProfile(ISession session,
            IEnumerable<ContainerId> containerIds, Profile profile, IDictionary<OSVersion, OSVersion> osManipulationMap)
        {
            // The branch-reflector alias is not created here, so profile filters cannot reference
            // branch-reflector properties in this query.
            ICriteria c = ListDbContainersFiltered(session, ContainerType.Valid, false)
                .Add(Restrictions.InG("id", containerIds.Select(x => x.Id).ToList()))
                .SetProjection(Projections.Id());
           
            var filterExpression = FilterExpressionSerializer.Deserialize(profile.Filter);
            // OS remapping applies only when the profile carries a deserializable filter
            // expression.
            if (filterExpression != null)
            {
                filterExpression = FilterOsManipulationUpdater.UpdateFilter(osManipulationMap, filterExpression);
            }
            
            QueryFilterManager.Instance.ApplyFilters(session, c, filterExpression);

            // Future defers execution until the results are enumerated on the next line. The
            // projection makes each row the container's long id.
            var results = c.Future<long>();

            return results.Select(x => new ContainerId(x)).ToList();
        }

        /// <summary>
        /// When we get this report that it is down we set the server as down such that the CVDs
        /// won't be directed to it. Other possibility is just to keep the time stamp untouched and than the CVD will
        /// not be associated with this server. I think that it is better that we set the server as down explicitly
        /// and if it is wrong - he gets up again after short while. Note that this function might be overriden
        /// to add advanced capabilities like health considrations in the future.
        /// </summary>
        public void UpdateServerDownStatus(ISession session, int serverId)
        {
            // get the server and set it as down
            ServerNode server = session.Get<ServerNode>(serverId);
            // An unknown server id is ignored silently.
            if (server == null)
            {
                return;
            }

            // Only an UP node is switched to DOWN and has its connections reset. A node marked
            // VERSION_MISMATCH keeps that status, but its UpTime is still recalculated.
            if (server.Up == ServerNodeStatus.Up)
            {
                server.Up = ServerNodeStatus.Down;
                server.Connections = 0;
            }

            // Put estimated downtime
            server.UpTime = Math.Max(0, Convert.ToInt64((GetSystemUtcTime(session) - server.Time.Value).TotalSeconds));
        }

        #endregion  // Container Related Functions

        #region Transaction related methods

        /// <summary>
        /// Adds a SubTransaction to an aggregate DataTransaction.
        /// If there's a still-open aggregated transaction of correct type, which matches the given subtransaction, it will be used. 
        /// Otherwise, a new DataTransaction will be created.
        /// <remarks>This method has been moved to CommonStorageOperations to allow client download transactions, which don't
        /// have their clients in our DB, to be added.</remarks>
        /// </summary>
        public SubTransaction AddSubTransaction(ISession s, SubTransaction subTransaction, bool isRealTransaction, bool isUpload, IEventLogger eventLogger)
        {
            // If this transaction isn't persistent, set its aggregated transaction and save it.
            if (subTransaction.Id == 0)
            {
                // An Id of 0 marks a transient sub-transaction. It is attached to a matching open
                // aggregate or a new one, then saved.
                subTransaction.DataTransaction = FindAggregateTransaction(s, subTransaction, isRealTransaction);
                // Non-real transfers are stored under DummyTransaction, whatever type the caller
                // set.
                if (!isRealTransaction)
                    subTransaction.TransactionType = TransactionType.Internal;

                s.Save(subTransaction);
            }
            // Otherwise, it's already persistent - get an updated pointer, and save it using the NHibernate state machine.
            else
            {
                // For a persistent sub-transaction, only the fields copied below are taken from
                // the caller's object. The session copy is written on flush, without an explicit
                // Save.
                SubTransaction t = s.Get<SubTransaction>(subTransaction.Id);
                // So far, the only parameters which may be updated are the data amounts.
                t.TotalDataSize = subTransaction.TotalDataSize;
                t.PostDedupDataSize = subTransaction.PostDedupDataSize;
                t.PreLzTransferSize = subTransaction.PreLzTransferSize;
                t.ActualTransferSize = subTransaction.ActualTransferSize;
                t.TotalFileCount = subTransaction.TotalFileCount;
                t.PostDedupFileCount = subTransaction.PostDedupFileCount;
                t.EndTime = subTransaction.EndTime;
                t.Status = subTransaction.Status;
                t.TransferStartTime = subTransaction.TransferStartTime;
                // Check if the aggregate transaction remain the same. If not - update it.
                t.DataTransaction = FindAggregateTransaction(s, subTransaction, isRealTransaction);
            }

            // The following logging method adds a check into the DB, hence - it is executed only if the sent parameter is not null.
            if (eventLogger != null)
            {
                // USMT driver transfers get their own check. Every other type goes through the CVD
                // and layer checks.
                if (subTransaction.DataTransaction.TransactionType == TransactionType.DriversAndTools || subTransaction.DataTransaction.TransactionType == TransactionType.DriversAndToolsCaching)
                {
                    NotifyOfPotentialDriversUsmtProblems(s, subTransaction.DataTransaction, subTransaction.Status, eventLogger);
                }
                else
                {
                    // If there's an inconsistency between the client and server view of the CVD (or layers),
                    // We want to notify one that there's something wrong with it - perhaps we should issue a CVD integrity report there.
                    NotifyOfPotentialCvdAndLayerProblems(s, subTransaction.DataTransaction, subTransaction.Status, isUpload, eventLogger);
                }
            }

            // The caller's object is returned, not the session copy loaded in the update branch.
            return subTransaction;
        }

        private void NotifyOfPotentialDriversUsmtProblems(ISession s, DataTransaction dataTransaction, ServerError status, IEventLogger eventLogger)
        {
            if (!StatusCanIndicateUsmtDriversProblem(status, dataTransaction.TransactionType))
            {
                return;
            }

            // Only DRIVERS_USMT sub-transactions are counted, even when the aggregate is
            // DRIVERS_USMT_APPLY. Failures recorded under the apply type add nothing to this
            // count.
            ICriteria failedTransactionsOfSameTypeAndStatus = s.CreateCriteria(typeof(SubTransaction))
                        .Add(Restrictions.Eq("dataTransaction", dataTransaction))
                        .Add(Restrictions.Eq("trnStatus", (int)status.ErrorCode))
                        .Add(Restrictions.Eq("trnType", (int)TransactionType.DriversAndTools));
            long numFailures = Count(failedTransactionsOfSameTypeAndStatus);

            var cvdName = dataTransaction.PvdName;
            var cvdId = dataTransaction.PvdId;
            // This shares the "cvdIntegrityErrorThreshold" key with the CVD and layer checks, so
            // changing it moves all three thresholds together.
            int driversUsmtErrorThreshold = ConfigEnvironment.GetConfigNumericInt("cvdIntegrityErrorThreshold",10);
            // This uses exact equality, unlike the modulo in TreatCvdProblem, so the warning is
            // raised once per aggregate transaction, when the count reaches the threshold. If it
            // is already past the threshold, it never fires again.
            if (numFailures == driversUsmtErrorThreshold)
            {
                eventLogger.ReportAndLogEvent(null, cvdId.Id, null, null, EventSeverity.Warning, ServerEventMajorCode.DRIVERS_USMT_MAY_BE_INCONSISTENT, ServerEventMinorCode.DRIVERS_USMT_CONSISTENCY_ERROR_DETECTED, cvdName, cvdId.ToString());
            }
        }

        private static bool StatusCanIndicateUsmtDriversProblem(ServerError status, TransactionType transactionType)
        {
            return (transactionType == TransactionType.DriversAndTools || transactionType == TransactionType.DriversAndToolsCaching) &&
                (status.ErrorCode == ServerError.Code.FileNotFound ||
                status.ErrorCode == ServerError.Code.InvalidParameter ||
                status.ErrorCode == ServerError.Code.FileNotFound ||
                status.ErrorCode == ServerError.Code.DiskReadFailed);
        }
        private void NotifyOfPotentialCvdAndLayerProblems(ISession s, DataTransaction transaction, ServerError status, bool isUpload, IEventLogger eventLogger)
        {
            if (StatusCanIndicateCvdProblem(status, isUpload, transaction.TransactionType))  // Checks that if the not-found is possibly from the CVD.
            {
                // The 0 is used as the protocol version only when "protocolVersion" is absent from
                // the configuration.
                TreatCvdProblem(s, transaction, status, isUpload, eventLogger, 0);
            }

            // The CVD and layer checks are independent, so one failure can trigger both.
            if (StatusCanIndicateLayersProblem(status, transaction))
            {
                TreatLayersProblem(s, transaction, status, eventLogger, 0);
            }
        }

        private void TreatCvdProblem(ISession s, DataTransaction transaction, ServerError status, bool isUpload, IEventLogger eventLogger, int unidentifiedProtocolVersion)
        {
            // We run the other tests only if this is the N-th time a problem like that occurs (the missing file was read or has write access).
            long numFailures = CountSubTransactionWithSameError(s, transaction, status);
            long numFailuresThreshold = ConfigEnvironment.GetConfigNumericLong("cvdIntegrityErrorThreshold", 10);
            bool enableAutoIntegrity = ConfigEnvironment.GetConfigBool("enableAutoCvdIntegrity", true);

            var cvdName = transaction.PvdName;
            var cvdId = transaction.PvdId;
            string cvdIdToLog = cvdId.ToString();
            Container containerFromDb = GetCvd(s, cvdId).Container;
            // A missing container or status is reported as -1 in the critical event. The same
            // applies to progress on the next line.
            int cvdStateId = containerFromDb != null && containerFromDb.Status != null ? (int)(containerFromDb.Status.State) : -1;
            long operationProgress = containerFromDb != null ? containerFromDb.OperationProgress : -1;

            int serverProtocolVersion = ConfigEnvironment.GetConfigNumericInt("protocolVersion", unidentifiedProtocolVersion);
            // Fires on every exact multiple of the threshold, not just the first time it is
            // reached. With a threshold of 10, handling runs on the 10th, 20th and 30th failure,
            // and not in between. A configured threshold of 0 makes this modulo throw
            // DivideByZeroException.
            if (numFailures % numFailuresThreshold == 0)
            {
                if (enableAutoIntegrity && NeedToRunIntegrityOnThisVersion(s, cvdId, serverProtocolVersion))
                {
                    ServerNode managementNode = GetManagementNode(s);
                    // Upload failures trigger a deep upload check, and download failures a deep
                    // download check.
                    var integrityModeToRun = isUpload ? CvdIntegrityMode.FixForUpload : CvdIntegrityMode.FixForRestore;
                    var pvdToRunOn = s.Get<Pvd>(cvdId.Id);
                    // The Pvd is loaded into the session, so the protocol version recorded here is
                    // written on flush, together with the queued message.
                    pvdToRunOn.LastCvdUpdateProtocolVersion = serverProtocolVersion;
                    EnqueueMessage(s, new CvdIntegrityRunMessage(cvdId.Id, cvdName, integrityModeToRun, managementNode.ID));

                    eventLogger.ReportAndLogEvent(null, cvdId.Id, null, null, EventSeverity.Warning, ServerEventMajorCode.CVD_INTEGRITY_REPORT_TRIGGERED, ServerEventMinorCode.CVD_MAY_BE_INCONSISTENT, cvdName, cvdIdToLog);
                }

                // This is only evaluated on threshold multiples. It runs whether or not an
                // integrity run was just scheduled.
                if (NeedToAddCriticalEvent(numFailures, numFailuresThreshold)) // In this case we don't wait for it. 
                {
                    // Convs before Version 51 may not have run a CVD integrity check. If so, its client configuration will be different and we don't want to log a problem.
                    // OSC clients, on the other hand, will have a latest cvd integrity report version (because they did it to get config)
                    if (!enableAutoIntegrity || LastCvdIntegrityReportSucceeded(s, cvdName, cvdId))
                    {
                        // The major event code depends on direction. Uploads are reported under
                        // the EXTRADIENST code, and downloads under the client code.
                        eventLogger.ReportAndLogEvent(null, cvdId.Id, null, null, EventSeverity.Critical, isUpload ? ServerEventMajorCode.CVD_MAY_BE_INCONSISTENT_ON_UPLOAD : ServerEventMajorCode.CVD_MAY_BE_INCONSISTENT, (ServerEventMinorCode.CVD_CONSISTENCY_ERROR_DETECTED), cvdName, cvdIdToLog, cvdStateId.ToString(), operationProgress.ToString(), transaction.ID.ToString());
                    }
                }
            }
        }

        private void TreatLayersProblem(ISession session, DataTransaction transaction, ServerError status, IEventLogger eventLogger, int unidentifiedProtocolVersion)
        {
            // We run the other tests only if this is the N-th time a problem like that occurs (the missing file was read or has write access).
            long numFailuresThreshold = ConfigEnvironment.GetConfigNumericLong("cvdIntegrityErrorThreshold", 10);  // Note: it is not exactly what CVD integrity will use for the same thing.
            bool enableAutoIntegrity = ConfigEnvironment.GetConfigBool("enableAutoCvdIntegrity", true);
            int serverProtocolVersion = ConfigEnvironment.GetConfigNumericInt("protocolVersion", unidentifiedProtocolVersion);
            long numFailures = CountSubTransactionWithSameError(session, transaction, status);
            // BaseImage is non-null here, because StatusCanIndicateLayersProblem returns false
            // without it.
            string baseImageName = transaction.BaseImage.Name;

            if (numFailures % numFailuresThreshold == 0)
            {
                // The volume is taken from the transaction's Pvd, so that Pvd must exist.
                int serverVolumeId = GetVolumeIdFromTransaction(session, transaction);
                ImageIdentifier layerId = transaction.BaseImage.GetImageIdentifier();
                if (enableAutoIntegrity && ShouldRunLayerIntegrityReport(session, layerId, serverVolumeId, serverProtocolVersion))
                {
                    ServerNode managementNode = GetManagementNode(session);
                    EnqueueMessage(session, new LayerIntegrityRunMessage(layerId, baseImageName, serverVolumeId, managementNode.ID, serverProtocolVersion));

                    eventLogger.ReportAndLogEvent(null, transaction.PvdId.Id, layerId.ID, null, EventSeverity.Warning, ServerEventMajorCode.LAYER_INTEGRITY_REPORT_TRIGGERED, ServerEventMinorCode.LAYER_MAY_BE_INCONSISTENT, baseImageName, layerId.ToStringNoGuid());
                }
            }
        }

        private static int GetVolumeIdFromTransaction(ISession session, DataTransaction transaction)
        {
            PvdId pvdId = transaction.PvdId;
            Pvd containerFromDb = session.Get<Pvd>(pvdId.Id);
            int serverVolumeId = containerFromDb.Volume.Id;
            return serverVolumeId;
        }

        /// <summary>
        /// Checks if the received status and transaction are combination that can combine with
        /// the failure of integrity of the CVD. For instance uploading a java log file is not 
        /// such thing. (This is int ommon storage operation because it should use on> both cva and pvds)
        /// </summary>
        private bool StatusCanIndicateLayersProblem(ServerError status, DataTransaction transaction)
        {
            TransactionType transactionType = transaction.TransactionType;
            // Without a base image there is no layer to check, whatever the type and status.
            if (transaction.BaseImage == null)
            {
                return false;
            }

            return (transactionType == TransactionType.RestoreStreaming ||
                    transactionType == TransactionType.SteadyState ||
                    transactionType == TransactionType.BaseImageVerification ||
                    transactionType == TransactionType.UpdateAppLayer ||
                    transactionType == TransactionType.Sync ||
                    transactionType == TransactionType.Sync) &&
                (status.ErrorCode == ServerError.Code.FileNotFound ||
                    status.ErrorCode == ServerError.Code.InvalidParameter ||
                    status.ErrorCode == ServerError.Code.FileNotFound ||
                    status.ErrorCode == ServerError.Code.DiskReadFailed);
        }

        private static long CountSubTransactionWithSameError(ISession s, DataTransaction transaction, ServerError status)
        {
            // This counts every sub-transaction of the aggregate that has the same status code,
            // regardless of sub-transaction type.
            ICriteria c = s.CreateCriteria(typeof(SubTransaction))
                            .Add(Restrictions.Eq("dataTransaction", transaction))
                            .Add(Restrictions.Eq("trnStatus", (int)status.ErrorCode));

            long numFailures = Count(c);
            return numFailures;
        }
        #endregion
    }
}
