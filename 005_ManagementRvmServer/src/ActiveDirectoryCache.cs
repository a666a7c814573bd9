/*
 * Mirrors directory users, security groups and their memberships into the server's database. Run
 * counts the stored entries, then walks the domain tree from the configured LDAP root; if that
 * raises a COM error, it reads the local machine's WinNT users and groups instead. Each domain
 * entry gets a full sync on its first pass. Once that succeeds, later passes fetch only changes
 * through a per-path directory synchronization cookie, then refresh memberships of groups whose
 * uSNChanged is above the stored value. Results are saved in fixed-size batches, and the entry
 * count taken at the start of Run decides whether batches are inserted or updated.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using NHibernate;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.DirectoryServices;
using Ralsalia.Server.Common.Environments;

namespace Management.RvmServer
{
    /// <summary>
    /// Sync state is kept per directory path in instance dictionaries that survive between Run
    /// calls, so a fresh instance starts every domain entry with a full sync.
    /// </summary>
    public class ActiveDirectoryCache : IActiveDirectoryCache
    {
        /// <summary>
        /// Number of search results handed to storage per batch: groups go in batches of
        /// G_BULK_SIZE and users in smaller batches of U_BULK_SIZE.
        /// </summary>
        private const int G_BULK_SIZE = 200;
        private const int U_BULK_SIZE = 100;
        private const string LDAP_URI = "LDAP://RootDSE";
        private const string USER_CONTROL = "1.2.840.113556.1.4.803:=";
        private const string GROUP_TYPE_SECURITY_ENABLED = "2147483648";
        private const string DISABLED_ACCOUNT = "2";
        /// <summary>
        /// The filters combine the matching rule in USER_CONTROL with the named flag values: active
        /// filters take groups with GROUP_TYPE_SECURITY_ENABLED and person users without
        /// DISABLED_ACCOUNT.
        /// </summary>
        private const string ActiveGroupsQf = "(&(objectClass=group)" +
            "(groupType:" + USER_CONTROL + GROUP_TYPE_SECURITY_ENABLED + "))";
        private const string ActiveUsersQf = "(&(objectClass=user)" +
                "(objectCategory=person)" +
                "(!(UserAccountControl:" + USER_CONTROL + DISABLED_ACCOUNT + ")))";
        private const string DeletedGroupsQf = "(&(objectClass=group)" +
                                             "(isDeleted=TRUE)" +
                                             "(groupType:" + USER_CONTROL + GROUP_TYPE_SECURITY_ENABLED + "))";
        /// <summary>
        /// Unlike the active user filter, this one has no objectCategory=person term, so any user
        /// object that is tombstoned or carries DISABLED_ACCOUNT matches.
        /// </summary>
        private const string DeletedUsersQf = "(|(&(objectClass=user)(isDeleted=TRUE))" +
                                            "(&(objectClass=user)" +
                                            "(UserAccountControl:" + USER_CONTROL + DISABLED_ACCOUNT + ")))";

        private const string SyncGroupsQf = "(&(objectClass=group)" +
                                          "(groupType:" + USER_CONTROL + GROUP_TYPE_SECURITY_ENABLED + "))";

        /// <summary>
        /// OR of the active and deleted user filters, so a single change-tracking search returns
        /// both kinds; members flagged Obsolete are later routed to the delete list.
        /// </summary>
        private const string SyncUsersQf = "(|" +
                                         "(&(objectClass=user)" +
                                            "(objectCategory=person)" +
                                            "(!(UserAccountControl:" + USER_CONTROL + DISABLED_ACCOUNT + ")))" +
                //Deleted User
                                         "(|(&(objectClass=user)(isDeleted=TRUE))" +
                                            "(&(objectClass=user)" +
                                            "(UserAccountControl:" + USER_CONTROL + DISABLED_ACCOUNT + "))))";

        /// <summary>
        /// The {0} slot is filled by SyncRelationships with the stored group USN plus one, so only
        /// groups changed after the last recorded pass match.
        /// </summary>
        private const string ActiveGroupsUsnChangedQfPattern = "(&(uSNChanged>={0})" +
            "(&(objectClass=group)(groupType:" + USER_CONTROL + GROUP_TYPE_SECURITY_ENABLED + ")))";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ActiveDirectoryCache));
        private readonly IServerCommonEnvironment serverCommonEnvironment;
        /// <summary>
        /// Count of stored directory entries taken at the start of Run; zero makes saves insert
        /// rather than update and skips the deleted-objects pass in FullSync.
        /// </summary>
        private long numOfEntriesBeforeAdQuery;
        /// <summary>
        /// Attribute list passed to every LDAP searcher this class creates.
        /// </summary>
        private IList<string> propertiesToLoad = new List<string> { 
            "sAMAccountName",
            "distinguishedName",
            "objectSid",
            "description",
            "cn",
            "isDeleted",
            "uSNChanged",
            "objectGUID",
        };

        /// <summary>
        /// Synchronization cookies keyed by DirectoryEntry.Path; each is passed to the next
        /// searcher for that path so the directory returns only changes since the cookie was
        /// issued.
        /// </summary>
        private readonly IDictionary<string, byte[]> userCookies = new Dictionary<string, byte[]>();
        private readonly IDictionary<string, byte[]> groupCookies = new Dictionary<string, byte[]>();

        /// <summary>
        /// Highest uSNChanged seen per path; the group value is the lower bound for the next
        /// relationship pass.
        /// </summary>
        private readonly IDictionary<string, long> userUsns = new Dictionary<string, long>();
        private readonly IDictionary<string, long> groupUsns = new Dictionary<string, long>();

        /// <summary>
        /// True once a path finished FullSync; a missing key reads as false, and any MidSync
        /// failure resets it so the next Run repeats the full sync.
        /// </summary>
        private readonly IDictionary<string, bool> fullySync = new Dictionary<string, bool>();


        public ActiveDirectoryCache(IServerCommonEnvironment serverCommonEnvironment)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            numOfEntriesBeforeAdQuery = 0;
        }

        /// <summary>
        /// Exceptions other than a COMException are logged and swallowed, so Run does not throw for
        /// them; an exception raised inside the COMException handler is not caught by the handler
        /// below and leaves Run.
        /// </summary>
        public void Run()
        {
            try
            {
                // Counted before any directory reads, so batches saved during this Run all see the
                // same insert-or-update decision.
                numOfEntriesBeforeAdQuery = GetCurrentMembersCount();
                var root = this.CreateActiveDirectoryRootEntry();
                Sync(root);
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                logger.Info("Failed to connect LDAP, starting server local users/groups build.", comException);
                // The local WinNT fallback uses no cookies or USNs and so reads all local users
                // and groups every time.
                var root = this.CreateLocalMachineRootEntry();
                UpdateLocalUsersAndGroups(root);
            }
            catch (Exception e)
            {
                logger.Info("Failed to update users/groups.", e);
            }
        }

        /// <summary>
        /// Recursively syncs the entry and its children, choosing full or incremental sync per path
        /// from fullySync.
        /// </summary>
        private void Sync(DirectoryEntry entry)
        {
            // Disposes the entry after its children have been visited; each child is disposed by
            // its own recursive call.
            using (var self = entry)
            {
                var path = entry.Path;
                var schema = entry.SchemaClassName;
                // Entries whose schema class name does not start with "domain" are skipped
                // together with their whole subtree, because the return comes before the child
                // loop.
                if (string.IsNullOrEmpty(schema) || !schema.StartsWith("domain"))
                {
                    logger.TraceFormat("Skipping entry sync: {0} schema is {1}", path, schema);
                    return;
                }

                bool bSync;
                fullySync.TryGetValue(path, out bSync);
                if (bSync)
                {
                    logger.DebugFormat("Entry {0} is fully synched. Synching changes only", path);
                    MidSync(entry);
                }
                else
                {
                    logger.DebugFormat("Entry {0} needs full sync", path);
                    FullSync(entry);
                }

                foreach (DirectoryEntry child in entry.Children)
                {
                    Sync(child);
                }

                logger.DebugFormat("Entry {0} sync completed", path);
            }
        }

        /// <summary>
        /// Runs the active-objects pass, which saves cookies, and then, only when the store already
        /// had entries, a tombstone pass over deleted objects that leaves the cookies untouched.
        /// </summary>
        private void FullSync(DirectoryEntry entry)
        {
            var path = entry.Path;
            logger.Debug("Start entry sync: " + path);
            try
            {
                UpdateAdUsersAndGroups(entry, false, true, ActiveGroupsQf, ActiveUsersQf, true);
                if (numOfEntriesBeforeAdQuery != 0)
                {
                    //While synching after server has been sync - the first run is a complete sync and then the 
                    //left ones are only changes sync. This will cause the server to miss deleted users, 
                    //since after the server has been sync the initial sync will be sideSync and not update deleted users.
                    // Here we make sure that the second part of the sync, which only updates changes will always update deleted users.
                    UpdateAdUsersAndGroups(entry, true, false, DeletedGroupsQf, DeletedUsersQf, false);
                }
                // Set only if both passes completed; on failure the flag stays false, so the next
                // Run retries the full sync.
                fullySync[path] = true;
            }
            catch (Exception e)
            {
                logger.Warn("Failed to sync entry: " + path, e);
                fullySync[path] = false;
            }
        }

        /// <summary>
        /// Incremental pass: a cookie-based fetch of changed users and groups, then a membership
        /// refresh for recently changed groups.
        /// </summary>
        private void MidSync(DirectoryEntry entry)
        {
            var path = entry.Path;
            logger.Debug("Start quick entry sync: " + path);
            try
            {
                long previousGroupUsn;
                // The group USN is read before the fetch and written back after it, so
                // SyncRelationships filters from the USN recorded before this pass rather than the
                // one the fetch just raised.
                groupUsns.TryGetValue(path, out previousGroupUsn);
                UpdateAdUsersAndGroups(entry, true, true, SyncGroupsQf, SyncUsersQf, true);
                groupUsns[path] = previousGroupUsn;
                SyncRelationships(entry);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to quick sync entry: " + path, e);
                fullySync[path] = false;
            }
        }

        /// <summary>
        /// Fetches groups, then users, for one root with the given filters. Each searcher gets the
        /// stored cookie for the root path; tombstone is passed through to the searcher, and active
        /// selects BuildAdMember or BuildDeletedAdMember for each result.
        /// </summary>
        private void UpdateAdUsersAndGroups(DirectoryEntry root, bool tombstone, bool saveCookie, string groupsQf, string usersQf, bool active)
        {
            var typeOfChange = tombstone ? "tombstone" : "full sync";
            var savingCookieMsg = saveCookie ? "saving cookie" : "";
            byte[] groupsCookie;
            long highestGroupUsnChanged;
            byte[] userCookie;
            long highestUsersUsnChanged;

            var rootKey = root.Path;
            groupCookies.TryGetValue(rootKey, out groupsCookie);
            groupUsns.TryGetValue(rootKey, out highestGroupUsnChanged);
            userCookies.TryGetValue(rootKey, out userCookie);
            userUsns.TryGetValue(rootKey, out highestUsersUsnChanged);

            logger.DebugFormat("Getting AD groups ({0}) ({1})", typeOfChange, savingCookieMsg);

            long highestUsnChanged;
            var dirSearcher = serverCommonEnvironment.GetDirectoryServicesStore().GetNewActiveDirecorySearcher(root, groupsQf, groupsCookie, propertiesToLoad, tombstone);
            // Without saveCookie, the returned cookie is discarded, so the tombstone pass does not
            // move the cookie used by the active pass.
            if (saveCookie)
            {
                groupsCookie = GetActiveDirectoryGroups(dirSearcher, G_BULK_SIZE, active, out highestUsnChanged);
                groupCookies[rootKey] = groupsCookie;
            }
            else
            {
                GetActiveDirectoryGroups(dirSearcher, G_BULK_SIZE, active, out highestUsnChanged);
            }
            logger.DebugFormat("Finished groups fetch ({0}). highest usnChanged: {1}. got cookie: {2}", typeOfChange, highestUsnChanged, ByteArrayToString(groupsCookie));
            // A zero result means nothing carried a uSNChanged value, so the previous group USN is
            // kept.
            if (highestUsnChanged != 0)
            {
                highestGroupUsnChanged = highestUsnChanged;
                groupUsns[rootKey] = highestGroupUsnChanged;
            }

            logger.DebugFormat("Getting AD users ({0}) ({1})", typeOfChange, savingCookieMsg);
            dirSearcher = serverCommonEnvironment.GetDirectoryServicesStore().GetNewActiveDirecorySearcher(root, usersQf, userCookie, propertiesToLoad, tombstone);
            if (saveCookie)
            {
                userCookie = GetActiveDirectoryUsers(dirSearcher, U_BULK_SIZE, active, out highestUsnChanged);
                userCookies[rootKey] = userCookie;
            }
            else
            {
                GetActiveDirectoryUsers(dirSearcher, U_BULK_SIZE, active, out highestUsnChanged);
            }
            // Unlike the group USN, the user USN is overwritten even when zero, for example after
            // a search that returned no users.
            userUsns[rootKey] = highestUsnChanged;
            logger.DebugFormat("Finished users fetch ({0}). highest usnChanged: {1}. got cookie: {2} for entry {3}", typeOfChange, highestUsnChanged, saveCookie ? ByteArrayToString(userCookie) : "", rootKey);
        }

        /// <summary>
        /// Reads local groups and then local users through WinNT searchers, always building members
        /// as active and ignoring the returned cookies and USNs.
        /// </summary>
        private void UpdateLocalUsersAndGroups(DirectoryEntry root)
        {
            logger.Debug("Getting Local groups");
            
            var type = "Group";
            var directorySearcher = serverCommonEnvironment.GetDirectoryServicesStore().GetWinNtSearcher(serverCommonEnvironment, root, type);
            long highestGroupUsnChanged;
            GetActiveDirectoryGroups(directorySearcher, G_BULK_SIZE, true, out highestGroupUsnChanged);
            logger.Debug("Finished users fetch.");
            
            logger.Debug("Getting Local users");
            type = "User";
            directorySearcher = serverCommonEnvironment.GetDirectoryServicesStore().GetWinNtSearcher(serverCommonEnvironment, root, type);
            GetActiveDirectoryUsers(directorySearcher, U_BULK_SIZE, true, out highestGroupUsnChanged);
            logger.Debug("Finished users fetch.");
        }

        /// <summary>
        /// Reads all search results, saves them in batches of topBulkSize, and returns the
        /// searcher's synchronization cookie once every result has been processed.
        /// </summary>
        private byte[] GetActiveDirectoryGroups(IDirectorySearcherWrapper directorySearcher, int topBulkSize, bool active, out long highestUsnChanged)
        {
            var searchResults = directorySearcher.FindAll();
            logger.DebugFormat("Directory searcher found {0} entries to change.", searchResults.ResultsCount);
            // Ceiling division: 450 results with a batch size of 200 give 3 batches, holding 200,
            // 200 and 50 results.
            var bulkSize = GetBulkSize(searchResults.ResultsCount, topBulkSize);
            highestUsnChanged = 0;

            for (int i = 0; i < bulkSize; i++)
            {
                var memberList = new List<ActiveDirectoryEntity>();
                var memberDeletedList = new List<ActiveDirectoryEntity>();

                // j stops at topBulkSize or at the last result, so for 450 results the third batch
                // covers indices 400 to 449.
                for (var j = 0; j < topBulkSize && (i * topBulkSize) + j < searchResults.ResultsCount ; j++)
                {
                    var loopIndex = (i * topBulkSize) + j;
                    var searchResult = searchResults.GetSearchResult(loopIndex);
                    IList<string> _;
                    long curUsnChanged;
                    var member = active ? searchResult.BuildAdMember(searchResult, true, out _, out curUsnChanged)
                        : searchResult.BuildDeletedAdMember(searchResult, true, out _, out curUsnChanged);
                    // The USN is recorded before the null check, so results that build no member
                    // still raise the highest value.
                    if (curUsnChanged > highestUsnChanged)
                    {
                        highestUsnChanged = curUsnChanged;
                    }
                    if (member == null)
                    {
                        continue;
                    }

                    if (member.Obsolete)
                    {
                        logger.TraceFormat("Adding group to delete list:{0}", member);
                        memberDeletedList.Add(member);
                    }
                    else
                    {
                        logger.TraceFormat("Adding group to update list:{0}", member);
                        memberList.Add(member);    
                    }
                    
                }

                // Each batch is written to storage separately, so a failure in a later batch
                // leaves earlier batches saved.
                SaveGroups(memberList, memberDeletedList);
            }

            return directorySearcher.GetDirectorySynchronizationCookie();
        }

        /// <summary>
        /// Like the group reader, but for each user it also compares directory group membership
        /// with stored membership. Groups that are new to the user are saved first, then users,
        /// then memberships the directory no longer reports are deleted.
        /// </summary>
        private byte[] GetActiveDirectoryUsers(IDirectorySearcherWrapper directorySearcher, int topBulkSize, bool active, out long highestUsnChanged)
        {
            var searchResults = directorySearcher.FindAll();
            logger.DebugFormat("Directory searcher found {0} entries to change.", searchResults.ResultsCount);
            var bulkSize = GetBulkSize(searchResults.ResultsCount, topBulkSize);
            highestUsnChanged = 0;
            
            for (int i = 0; i < bulkSize; i++)
            {
                // Dictionary.Add throws if one batch contains the same entity twice, by
                // ActiveDirectoryEntity equality.
                var memberList = new Dictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>>();
                var memberDeletedList = new List<ActiveDirectoryEntity>();
                var memberGroupsDeletedList = new Dictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>>();
                List<ActiveDirectoryEntity> notExistsGroups = new List<ActiveDirectoryEntity>();

                for (var j = 0; j < topBulkSize && (i * topBulkSize) + j < searchResults.ResultsCount; j++)
                {
                    var loopIndex = (i*topBulkSize) + j;
                    var searchResult = searchResults.GetSearchResult(loopIndex);
                    IList<string> sids;
                    long curUsnChanged;
                    var member = active ? searchResult.BuildAdMember(searchResult, false, out sids, out curUsnChanged)
                        : searchResult.BuildDeletedAdMember(searchResult, false, out sids, out curUsnChanged);
                    if (curUsnChanged > highestUsnChanged)
                    {
                        highestUsnChanged = curUsnChanged;
                    }
                    if (member == null)
                    {
                        continue;
                    }
                    // sids are the group SIDs returned by the member builder; they are resolved to
                    // stored groups and compared with the groups the store currently links to the
                    // user's SID.
                    var groups = serverCommonEnvironment.Storage.RunQuery(s => serverCommonEnvironment.CommonStorageOperations.GetGroupsBySid(s, sids));
                    var oldgroups = serverCommonEnvironment.Storage.RunQuery(s => serverCommonEnvironment.CommonStorageOperations.GetMembershipGroupsBySid(s, member.Sid));
                    // With stored groups with IDs {1,2} and directory groups {2,3}, group 1 goes
                    // to the delete list and group 3 is saved as a group before users are written.
                    var notExistsUserGroups = GetNotExistGroups(groups, oldgroups);
                    var missingUserGroups = GetMissingGroups(groups, oldgroups);
                    notExistsGroups.AddRange(missingUserGroups);
                    if (notExistsUserGroups.Any())
                    {
                        logger.TraceFormat("Adding {0} groups to delete list", notExistsUserGroups.Count);
                        memberGroupsDeletedList.Add(member, notExistsUserGroups);
                    }
                    if (member.Obsolete)
                    {
                        logger.TraceFormat("Adding user to delete list:{0}", member);
                        memberDeletedList.Add(member);
                    }
                    else
                    {
                        logger.TraceFormat("Adding user to update list:{0}", member);
                        memberList.Add(member, groups);
                    }
                }
                // Missing groups are saved before SaveUsers, so the membership writes that follow
                // can find them.
                if (notExistsGroups.Any()) { SaveGroups(notExistsGroups, new List<ActiveDirectoryEntity>()); }
                SaveUsers(memberList, memberDeletedList);
                if (memberGroupsDeletedList.Any()) { DeleteOldRelationShips(memberGroupsDeletedList); }
            }
            return directorySearcher.GetDirectorySynchronizationCookie();
        }

        /// <summary>
        /// Queries groups changed since the stored group USN and rewrites their member lists, then
        /// advances the stored USN.
        /// </summary>
        private void SyncRelationships(DirectoryEntry root)
        {
            var rootKey = root.Path;
            byte[] groupsCookie;
            long highestGroupUsnChanged;
            groupCookies.TryGetValue(rootKey, out groupsCookie);
            groupUsns.TryGetValue(rootKey, out highestGroupUsnChanged);
            // A stored USN of 5000 produces uSNChanged>=5001, which excludes the group last seen
            // at 5000.
            var groupsQf = string.Format(ActiveGroupsUsnChangedQfPattern, highestGroupUsnChanged + 1);
            logger.DebugFormat("Syncing relationships UsnChanged:{0}", highestGroupUsnChanged);
            var dirSearcher = serverCommonEnvironment.GetDirectoryServicesStore().GetNewActiveDirecorySearcher(root, groupsQf, groupsCookie, propertiesToLoad, false);
            UpdateActiveDirectoryGroupMemgbers(dirSearcher, G_BULK_SIZE, out highestGroupUsnChanged);
            // This stores the highest USN seen in this pass. If nothing matched the previous value
            // is kept.
            if (highestGroupUsnChanged != 0)
            {
                groupUsns[rootKey] = highestGroupUsnChanged;
            }
            logger.DebugFormat("Done syncing relationships UsnChanged:{0}", highestGroupUsnChanged);
        }

        /// <summary>
        /// Walks the changed groups and, for each live group, loads its members by GUID through the
        /// account-management API and writes that member list to storage.
        /// </summary>
        private void UpdateActiveDirectoryGroupMemgbers(IDirectorySearcherWrapper directorySearcher, int topBulkSize, out long highestUsnChanged)
        {
            var searchResults = directorySearcher.FindAll();
            logger.DebugFormat("Directory searcher found {0} entries to change.", searchResults.ResultsCount);
            var bulkSize = GetBulkSize(searchResults.ResultsCount, topBulkSize);
            highestUsnChanged = 0;

            for (int i = 0; i < bulkSize; i++)
            {
                for (var j = 0; j < topBulkSize && (i*topBulkSize) + j < searchResults.ResultsCount; j++)
                {
                    // The member list is rebuilt for each group, so every storage call receives
                    // only that group's current members.
                    var memberList = new List<Guid>();
                    var loopIndex = (i*topBulkSize) + j;
                    var searchResult = searchResults.GetSearchResult(loopIndex);
                    IList<string> _;
                    long curUsnChanged;
                    var group = searchResult.BuildAdMember(searchResult, true, out _, out curUsnChanged);
                    if (curUsnChanged > highestUsnChanged)
                    {
                        highestUsnChanged = curUsnChanged;
                    }
                    // Null results and groups flagged Obsolete are skipped, but their USN has
                    // already been counted.
                    if (group == null || group.Obsolete)
                    {
                        continue;
                    }

                    // The group is looked up in the current machine's domain, not through the root
                    // DirectoryEntry used for the search.
                    var gPrinicipalContext = new PrincipalContext(ContextType.Domain);
                    var groupPrincipal = GroupPrincipal.FindByIdentity(gPrinicipalContext, IdentityType.Guid, group.Guid.ToString());
                    var members = groupPrincipal.GetMembers();
                    // Members without a GUID cannot be matched to stored users and are left out.
                    foreach (var user in members.Where(user => user.Guid.HasValue))
                    {
                        memberList.Add(user.Guid.Value);
                    }

                    serverCommonEnvironment.Storage.RunUpdate(s => serverCommonEnvironment.CommonStorageOperations.UpdateGroupMembers(s, group, memberList));
                }
            }
        }

        /// <summary>
        /// Reads defaultNamingContext from the configured root (RootDSE unless
        /// "activeDirectoryLdapUri" overrides it) and opens an entry for that naming context.
        /// </summary>
        private DirectoryEntry CreateActiveDirectoryRootEntry()
        {
            var ldapUri = ConfigEnvironment.GetConfigString("activeDirectoryLdapUri", LDAP_URI);
            logger.DebugFormat("Using LDAP uri: {0}", ldapUri);
            using (var entry = new DirectoryEntry(ldapUri))
            {
                var domain = entry.Properties["defaultNamingContext"][0].ToString();
                logger.DebugFormat("Running on context: {0}", domain);

                // The returned entry outlives the using block that disposes the RootDSE entry;
                // Sync disposes it.
                return new DirectoryEntry("LDAP://" + domain);
            }
        }

        /// <summary>
        /// Builds the WinNT entry for the local computer, used when LDAP is unreachable.
        /// </summary>
        private DirectoryEntry CreateLocalMachineRootEntry()
        {
            var directoryEntry = new DirectoryEntry(string.Format("WinNT://{0},computer", Environment.MachineName));
            logger.DebugFormat("Running on context: {0}", Environment.MachineName);
            return directoryEntry;
        }

        /// <summary>
        /// Inserts when the store was empty at the start of Run and updates otherwise; deletions
        /// are written in a separate storage call after the inserts or updates.
        /// </summary>
        private void SaveGroups(IList<ActiveDirectoryEntity> memberUpdatedList, IList<ActiveDirectoryEntity> memberDeletedList)
        {
            if (memberUpdatedList.Any())
            {
                if (numOfEntriesBeforeAdQuery == 0)
                {
                    logger.DebugFormat("Filling AD cache with {0} groups", memberUpdatedList.Count);
                    serverCommonEnvironment.Storage.RunUpdate(s1 => serverCommonEnvironment.CommonStorageOperations.AddActiveDirectoryEntities(s1, memberUpdatedList));
                }
                else
                {
                    logger.DebugFormat("Updating AD cache with {0} groups", memberUpdatedList.Count);
                    serverCommonEnvironment.Storage.RunUpdate(s1 => serverCommonEnvironment.CommonStorageOperations.UpdateActiveDirectoryGroups(s1, memberUpdatedList));
                }
            }
            if (memberDeletedList.Count > 0)
            {
                logger.DebugFormat("Removing {0} groups from AD cache", memberDeletedList.Count);
                serverCommonEnvironment.Storage.RunUpdate(s1 => serverCommonEnvironment.CommonStorageOperations.DeleteActiveDirectoryGroups(s1, memberDeletedList));
            }
        }

        /// <summary>
        /// On an empty store, users are inserted first, then re-read by SID so that membership rows
        /// are attached to the stored instances; otherwise one call updates users and membership
        /// together.
        /// </summary>
        private void SaveUsers(IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> memberUpdatedList, IList<ActiveDirectoryEntity> memberDeletedList)
        {
            if (memberUpdatedList.Any())
            {
                if (numOfEntriesBeforeAdQuery == 0)
                {
                    //Bring Local Users and Membership
                    serverCommonEnvironment.Storage.RunUpdate(s1 => serverCommonEnvironment.CommonStorageOperations.AddActiveDirectoryEntities(s1, memberUpdatedList.Keys.ToList()));
                    var createdUsers = serverCommonEnvironment.Storage.RunQuery(s => serverCommonEnvironment.CommonStorageOperations.GetUsersBySid(s, memberUpdatedList.Keys.Select(user => user.Sid).ToList()));
                    var realmemberUpdatedList = new Dictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>>();
                    foreach (var u in memberUpdatedList)
                    {
                        // Single throws unless exactly one re-read user equals the key, for
                        // example when a user's insert did not persist.
                        realmemberUpdatedList.Add(createdUsers.Single(user => user.Equals(u.Key)), u.Value);
                    }
                    logger.DebugFormat("Filling AD cache with {0} users", memberUpdatedList.Count);
                    serverCommonEnvironment.Storage.RunUpdate(s => serverCommonEnvironment.CommonStorageOperations.AddUserMembership(s, realmemberUpdatedList));
                }
                else
                {
                    logger.DebugFormat("Updating AD cache with {0} users", memberUpdatedList.Count);
                    serverCommonEnvironment.Storage.RunUpdate(s1 => serverCommonEnvironment.CommonStorageOperations.UpdateActiveDirectoryUsersAndMembership(s1, memberUpdatedList));
                }
            }
            if (memberDeletedList.Any())
            {
                logger.DebugFormat("Removing {0} users from AD cache", memberDeletedList.Count);
                serverCommonEnvironment.Storage.RunUpdate(s1 => serverCommonEnvironment.CommonStorageOperations.DeleteActiveDirectoryUsers(s1, memberDeletedList));
            }
        }

        /// <summary>
        /// Removes the stale user-to-group links collected for one batch in a single storage call.
        /// </summary>
        private void DeleteOldRelationShips(IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> memberGroupsDeletedList)
        {
            logger.DebugFormat("Deleting group from AD cache {0} in GetActiveDirectoryUsers", memberGroupsDeletedList.Count);
            this.serverCommonEnvironment.Storage.RunUpdate(s1 => this.serverCommonEnvironment.CommonStorageOperations.DeleteMembershipGroups(s1, memberGroupsDeletedList));
        }

        /// <summary>
        /// Rounds up: 200 results with a batch size of 100 give 2 batches, 201 give 3, and 0 give
        /// 0.
        /// </summary>
        private int GetBulkSize(int resultCount, int topBulkSize)
        {
            return (resultCount % topBulkSize != 0) ? (resultCount / topBulkSize) + 1 : resultCount / topBulkSize;
        }

        /// <summary>
        /// Counts the directory entries already in storage through a query against the database.
        /// </summary>
        private long GetCurrentMembersCount()
        {
            var currentMembersCount = serverCommonEnvironment.Storage.RunQuery(s => serverCommonEnvironment.CommonStorageOperations.CountActiveDirectoryEntries(s));
            logger.DebugFormat("Current members count is {0}", currentMembersCount);
            return currentMembersCount;
        }

        /// <summary>
        /// Returns stored groups whose ID is not among the directory groups, that is, memberships
        /// to delete; a null stored list gives an empty result.
        /// </summary>
        public IList<ActiveDirectoryEntity> GetNotExistGroups(IList<ActiveDirectoryEntity> newGroups, IList<ActiveDirectoryEntity> oldGroups)
        {
            if (oldGroups == null) { return new List<ActiveDirectoryEntity>(); }
            if (newGroups == null) { return oldGroups; }
            var notExistGroups = oldGroups.Where(grp => newGroups.All(grp2 => (grp).ID != (grp2).ID));
            return notExistGroups.ToList();
        }

        /// <summary>
        /// Returns directory groups whose ID is not among the stored groups; for new {2,3} and old
        /// {1,2}, the result is {3}.
        /// </summary>
        public IList<ActiveDirectoryEntity> GetMissingGroups(IList<ActiveDirectoryEntity> newGroups, IList<ActiveDirectoryEntity> oldGroups)
        {
            if (oldGroups == null) { return new List<ActiveDirectoryEntity>(); }
            if (newGroups == null) { return oldGroups; }
            var notExistGroups = newGroups.Where(grp => oldGroups.All(grp2 => (grp).ID != (grp2).ID));
            return notExistGroups.ToList();
        }

        /// <summary>
        /// Formats each byte as two lowercase hex digits for logging, so {0x0A, 0xFF} becomes
        /// "0aff".
        /// </summary>
        private string ByteArrayToString(byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (var b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }
    }
}
