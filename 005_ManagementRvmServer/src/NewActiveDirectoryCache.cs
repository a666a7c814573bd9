/*
 * Mirrors Active Directory users and security groups into ActiveDirectoryEntity rows in the
 * database, using DirSync cookies so that later runs only see changes. Run is called from outside
 * and walks the catalog from the root, syncing groups and then users for each domain entry before
 * recursing into its children. HandleEntity decides for each search result whether to insert,
 * update, skip or queue a delete, based on the stored member count, the configured OU and the
 * entity's obsolete flag. SetServerEnvironment must be called before Run, and Start must set the
 * run flag, or Sync returns at once. The static GetAllOus and GetMatchingMachines do separate
 * breadth-first searches over domains.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Management.RvmServer;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Environments;

namespace Management.RvmServer
{
	public class NewActiveDirectoryCache
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (NewActiveDirectoryCache));

		private const string SamAccountName = "sAMAccountName";
		private const string UserControl = "1.2.840.113556.1.4.803:=";
		private const string GroupTypeSecurityEnabled = "2147483648";
		private const string DisabledAccount = "2";

		private const string GroupsQf = "(&(objectClass=group)(groupType:1.2.840.113556.1.4.803:=2147483648))";
		private const string ActiveUsersQf = "(&(objectClass=user)(objectCategory=person)(!(UserAccountControl:1.2.840.113556.1.4.803:=2)))";
		private const string DeletedUsersQf = "(|(&(objectClass=user)(isDeleted=TRUE))(&(objectClass=user)(UserAccountControl:1.2.840.113556.1.4.803:=2)))";
		/// <summary>
		/// This is ActiveUsersQf and DeletedUsersQf joined by OR, so it returns both active and
		/// disabled or deleted users.
		/// </summary>
		private const string UsersQf = "(|(&(objectClass=user)(objectCategory=person)(!(UserAccountControl:1.2.840.113556.1.4.803:=2)))(|(&(objectClass=user)(isDeleted=TRUE))(&(objectClass=user)(UserAccountControl:1.2.840.113556.1.4.803:=2))))";

		private IServerCommonEnvironment serverCommonEnvironment;

		private string lastOu;

		private long currentMembersCount;

		/// <summary>
		/// Stays false until Start; every loop in the sync checks it, so Stop stops work between
		/// entries.
		/// </summary>
		private bool run;

		private readonly string[] propertiesToLoad = new[]{SamAccountName, "distinguishedName",
									  						"objectSid", "displayName", "description", 
									  						"isDeleted", "objectGUID", "UserAccountControl"};

        /// <summary>
        /// DirSync cookies, keyed by the DirectoryEntry path of each domain; a missing key gives a
        /// null cookie, so that domain is searched in full.
        /// </summary>
        private readonly IDictionary<string, byte[]> userCookies = new Dictionary<string, byte[]>();

		private readonly IDictionary<string, byte[]> groupCookies = new Dictionary<string, byte[]>();

		private readonly Regex domainRegex = new Regex("DC=([^,]+)", RegexOptions.IgnoreCase);
		private readonly Regex cnRegex = new Regex("GC://CN=[^,]+,", RegexOptions.IgnoreCase);

		public NewActiveDirectoryCache()
		{
			Ou = ConfigEnvironment.GetConfigString("activeDirectorySyncOu", string.Empty);
			lastOu = string.Empty;
		}

		public void Run()
		{
			try
			{
				DoRun();
			}
			catch (Exception e)
			{
				if (logger.isTraceEnabled)
				{
					logger.Trace("Failed to run", e);
				}
			}
		}

		/// <summary>
		/// With lastOu starting empty, the first run only clears anything when the configured OU is
		/// not empty.
		/// </summary>
		private void DoRun()
		{
			//if ou was changed we need to clear the cookie so we will get a full structure of the nee ous
			if (!lastOu.Equals(Ou, StringComparison.InvariantCultureIgnoreCase))
			{
				logger.DebugFormat("Sync OU was changed from [{0}] to [{1}]", lastOu, Ou);
				userCookies.Clear();
				groupCookies.Clear();
				DeleteAllEntities();
			}
			lastOu = Ou;

            // Read once per run; zero switches HandleEntity and GetUserSearcher into the
            // initial-load mode.
            currentMembersCount = GetCurrentMembersCount();

			try
			{
				DirectoryEntry activeDirectoryRootEntry = CreateActiveDirectoryRootEntry();
				Sync(activeDirectoryRootEntry);
			}
			catch (Exception e)
			{
				logger.Warn("Synching AD entites failed", e);
			}
		}

		private void DeleteAllEntities()
		{
			serverCommonEnvironment.Storage.RunUpdate(DeleteAllEntities);
		}

		private void DeleteAllEntities(ISession s)
		{
			ISQLQuery query =
					s.CreateSQLQuery(
						"DELETE FROM ActiveDirectoryEntity WHERE ID NOT IN (SELECT ADEntity_id FROM RvmEntitlement_ADEntity UNION SELECT UserId FROM RvmInstance);");
			int deleted = query.ExecuteUpdate();
			logger.DebugFormat("Total entities deleted: {0}", deleted);
		}

		private void Sync(DirectoryEntry entry)
		{
			// The entry is disposed when this call returns, and each recursive call disposes its
			// child the same way.
			using(entry)
			{
				if(!run)
				{
					logger.TraceFormat("Skipping entry sync: {0} - run is [false]", entry.Path);
					return;
				}

				string schemaClassName = entry.SchemaClassName;
				if (!IsDomain(schemaClassName))
				{
					logger.TraceFormat("Skipping entry sync: {0} schema is {1}", entry.Path, schemaClassName);
					return;
				}
				logger.DebugFormat("Start {0} sync", entry.Path);
				try
				{
					// Groups and users are synced in separate try blocks, so a failure in one does
					// not stop the other or the recursion.
					SyncGroups(entry);
				}
				catch (Exception e)
				{
					logger.Warn("Failed to sync AD groups for entry " + entry.Path, e);
				}
				if(!run)
				{
					logger.TraceFormat("Skipping users sync - run is [false]");
					return;
				}

				try
				{
					SyncUsers(entry);
				}
				catch (Exception e)
				{
					logger.Warn("Failed to sync AD users for entry " + entry.Path, e);
				}

				foreach (DirectoryEntry e in entry.Children)
				{
					Sync(e);
				}
				logger.DebugFormat("Completed {0} sync", entry.Path);
			}
		}

		private static bool IsDomain(DirectoryEntry entry)
		{
			return IsDomain(entry.SchemaClassName);
		}

		private static bool IsDomain(String schema)
		{
			return !string.IsNullOrEmpty(schema) && schema.StartsWith("domain");
		}

		/// <summary>
		/// Deletes are collected during the loop and applied in one storage update after the
		/// searcher is disposed.
		/// </summary>
		private void SyncUsers(DirectoryEntry entry)
		{
			logger.DebugFormat("Start {0} users sync", entry.Path);
			string domainName = GetDomainName(entry.Path);
			var entitiesToDelete = new List<ActiveDirectoryEntity>();
	        bool isError = false;
			using(DirectorySearcher userSearcher = GetUserSearcher(entry))
			using (var searchResultCollection = userSearcher.FindAll())
			{
				logger.DebugFormat("Total users to sync: {0}", searchResultCollection.Count);
				foreach (SearchResult searchResult in searchResultCollection)
				{
					if(!run)
					{
						logger.Trace("Stopping users sync");
						// With run false the remaining results are still iterated but not handled.
						continue;
					}
					try
					{
						HandleEntity(entitiesToDelete, domainName, searchResult, false);
					}
					catch (Exception e)
					{
                        isError = true;
						logger.Warn("Failed to handle entity: " + entry, e);
					}
				}

				// Returning here keeps both the old cookie and the pending deletes unapplied.
				if (!run) return;

                // The cookie only moves forward when every entity succeeded, so a failed entity is
                // returned again on the next run.
                if (!isError)
                {
                    logger.DebugFormat("Storing new users cookie");
                    byte[] sc = userSearcher.DirectorySynchronization.GetDirectorySynchronizationCookie();
                    userCookies[entry.Path] = sc;
                }
                logger.DebugFormat("New user sync cookie cached");
			}
			if (entitiesToDelete.Count > 0)
			{
				serverCommonEnvironment.Storage.RunUpdate(s => serverCommonEnvironment.CommonStorageOperations.DeleteActiveDirectoryUsers(s, entitiesToDelete));
			}
			logger.DebugFormat("Completed {0} users sync", entry.Path);
		}

		private void SyncGroups(DirectoryEntry entry)
		{
			logger.DebugFormat("Start {0} groups sync", entry.Path);
			string domainName = GetDomainName(entry.Path);
			var entitiesToDelete = new List<ActiveDirectoryEntity>();
	        bool isError = false;
			using(DirectorySearcher groupsSearcher = GetGroupsSearcher(entry))
			{
				using (var searchResultCollection = groupsSearcher.FindAll())
				{
					logger.DebugFormat("Total groups to sync: {0}", searchResultCollection.Count);
					foreach (SearchResult searchResult in searchResultCollection)
					{
						if (!run)
						{
							logger.Trace("Stopping groups sync");
							continue;
						}

						try
						{
							HandleEntity(entitiesToDelete, domainName, searchResult, true);
						}
						catch (Exception e)
						{
		                    isError = true;
							logger.Warn("Failed to handle entity: " + entry, e);
						}
					}
				}

				if (!run) return;

				if (!isError)
				{
					logger.DebugFormat("Storing new groups cookie");
					byte[] sc = groupsSearcher.DirectorySynchronization.GetDirectorySynchronizationCookie();
					groupCookies[entry.Path] = sc;
				}
				logger.Debug("New group sync cookie cached");
			}
			if (entitiesToDelete.Count > 0)
			{
				serverCommonEnvironment.Storage.RunUpdate(s => serverCommonEnvironment.CommonStorageOperations.DeleteActiveDirectoryGroups(s, entitiesToDelete));
			}
			logger.DebugFormat("Completed {0} groups sync", entry.Path);
		}

        /// <summary>
        /// With currentMembersCount zero, obsolete entries are dropped and others inserted only
        /// under the OU; otherwise entities are matched by GUID and updated, inserted or queued for
        /// delete.
        /// </summary>
        private void HandleEntity(ICollection<ActiveDirectoryEntity> entitiesToDelete, string domainName, SearchResult searchResult, bool group)
		{
            bool isUnderSpecifiedOu = true;
            if (!string.IsNullOrEmpty(Ou))
            {
                string path = searchResult.Path;
                path = cnRegex.Replace(path, string.Empty);
                isUnderSpecifiedOu = path.EndsWith(Ou, StringComparison.InvariantCultureIgnoreCase);
            }

            ActiveDirectoryEntity adEntity = GetActiveDirectoryEntity(searchResult, group);
			adEntity.DomainName = domainName;
			if (adEntity.Obsolete && currentMembersCount == 0)
			{
				//nothing to delete, nothing to clean
				return;
			}
			// During the initial load no lookup is done, so an entity already stored would be
			// persisted again.
			if (currentMembersCount == 0)
			{
				if (isUnderSpecifiedOu)
				{
					PersistEntity(adEntity);
				}
				return;
			}
			if (adEntity.Obsolete)
			{
				// adEntity now points at the stored row, or null when none exists, and only a
				// stored row not yet obsolete is queued.
				adEntity = FindEntity(adEntity);
				if (adEntity != null && !adEntity.Obsolete)
				{
					entitiesToDelete.Add(adEntity);
				}
				return;
			}

			ActiveDirectoryEntity dbEntity = FindEntity(adEntity);
			if (dbEntity == null)
			{
				if (!isUnderSpecifiedOu)
				{
					return;
				}
				//no such entity exists at db so if it's not obsolete - create it

				//if the sid isn't set then use the directory entry to retrieve it
				//because only active directory entries have the sid property set
				if (string.IsNullOrEmpty(adEntity.Sid))
				{
					// The search result's properties lacked a SID, so the entity is read again
					// from the full DirectoryEntry and its domain name set afresh.
					using (DirectoryEntry de = searchResult.GetDirectoryEntry())
					{
						adEntity = GetActiveDirectoryEntity(de, group);
					}
					adEntity.DomainName = domainName;
				}

				PersistEntity(adEntity);
				return;
			}

			// Taking the stored ID makes Update change the existing row, and blank directory
			// values are filled from the stored copy so they are not wiped.
			adEntity.ID = dbEntity.ID;
			if (string.IsNullOrEmpty(adEntity.Sid))
			{
				adEntity.Sid = dbEntity.Sid;
			}
			if (string.IsNullOrEmpty(adEntity.Name))
			{
				adEntity.Name = dbEntity.Name;
			}
			if (string.IsNullOrEmpty(adEntity.Username))
			{
				adEntity.Username = dbEntity.Username;
			}
			if (string.IsNullOrEmpty(adEntity.Description))
			{
				adEntity.Description = dbEntity.Description;
			}
			UpdateEntity(adEntity);
			// An entity that has left the OU is still updated first and then queued for delete
			// with the other entities.
			if(!isUnderSpecifiedOu)
			{
				entitiesToDelete.Add(dbEntity);
			}
		}

		/// <summary>
		/// Each insert or update runs in its own storage update and flushes straight away.
		/// </summary>
		private void PersistEntity(ActiveDirectoryEntity entity)
		{
			serverCommonEnvironment.Storage.RunUpdate(s =>
			{
				PersistEntity(s, entity);
			});
		}

		private void PersistEntity(ISession session, ActiveDirectoryEntity entity)
		{
			session.Persist(entity);
			session.Flush();
		}

		private void UpdateEntity(ActiveDirectoryEntity entity)
		{
			serverCommonEnvironment.Storage.RunUpdate(s =>
			{
				UpdateEntity(s, entity);
			});
		}

		private void UpdateEntity(ISession session, ActiveDirectoryEntity entity)
		{
			session.Update(entity);
			session.Flush();
		}

		private ActiveDirectoryEntity FindEntity(ActiveDirectoryEntity entity)
		{
			return serverCommonEnvironment.Storage.RunQuery<ActiveDirectoryEntity>(s =>
			{
				return FindEntity(s, entity);
			});
		}

		private ActiveDirectoryEntity FindEntity(ISession session, ActiveDirectoryEntity entity)
		{
			ICriteria criteria = session.CreateCriteria<ActiveDirectoryEntity>();
			criteria.Add(Restrictions.Eq("guid", entity.Guid));
			// Matches on the "guid" property only and returns the first row, or null when none is
			// stored.
			return criteria.List<ActiveDirectoryEntity>().FirstOrDefault();
		}

		private DirectorySearcher GetGroupsSearcher(DirectoryEntry entry)
		{
			byte[] sc;
			// TryGetValue leaves sc null when the path has no cookie.
			groupCookies.TryGetValue(entry.Path, out sc);
			var ds = new DirectorySearcher(entry)
			{
				Filter = GroupsQf,				
				SizeLimit = Int32.MaxValue,
				Tombstone = false,
				DirectorySynchronization = new DirectorySynchronization(DirectorySynchronizationOptions.ObjectSecurity, sc)
			};
			ds.PropertiesToLoad.AddRange(propertiesToLoad);

			return ds;
		}

		private DirectorySearcher GetUserSearcher(DirectoryEntry entry)
		{

			byte[] sc;
			userCookies.TryGetValue(entry.Path, out sc);
			var ds = new DirectorySearcher(entry)
			{
				Filter = currentMembersCount == 0 ? ActiveUsersQf : UsersQf,
				SizeLimit = Int32.MaxValue,
				Tombstone = true,
				DirectorySynchronization = new DirectorySynchronization(DirectorySynchronizationOptions.ObjectSecurity, sc)
			};
			ds.PropertiesToLoad.AddRange(propertiesToLoad);

			return ds;
		}

		/// <summary>
		/// objectGUID is read without a presence check, so a result without it throws and
		/// HandleEntity's caller marks the sync as failed.
		/// </summary>
		private ActiveDirectoryEntity GetActiveDirectoryEntity(SearchResult search, bool group)
		{
			SecurityIdentifier sid = null;
			var bytes = GetPropertyValue<byte[]>(search, "objectSid", null);
			//may be empty at case of deleted entity
			if (bytes != null)
			{
				sid = new SecurityIdentifier(bytes, 0);
			}

			var guidArray = (byte[]) search.Properties["objectGUID"][0];
			var guid = new Guid(guidArray);

			string displayName = GetPropertyValue<string>(search, "displayName", "");
			string username = GetPropertyValue<string>(search, SamAccountName, "");
			string description = GetPropertyValue<string>(search, "description", null);
	        int uac = GetPropertyValue<int>(search, "UserAccountControl", 0);
            // An entity is obsolete when isDeleted is true or bit 2 of UserAccountControl is set;
            // a missing UserAccountControl counts as zero.
            bool obsolete = GetPropertyValue<bool>(search, "isDeleted", false) || Convert.ToBoolean(uac & 2);

			// An empty display name falls back to the account name, which itself defaults to "".
			if(string.IsNullOrEmpty(displayName))
			{
				displayName = username;
			}

			return new ActiveDirectoryEntity
			       	{
			       		Name = displayName,
						Guid = guid,
			       		Sid = sid != null ? sid.ToString() : "",
			       		Username = username,
						Description = description,
						IsGroup = group,
						Obsolete = obsolete
			       	};
		}

		private ActiveDirectoryEntity GetActiveDirectoryEntity(DirectoryEntry entry, bool group)
        {
            SecurityIdentifier sid = null;
            var bytes = GetPropertyValue<byte[]>(entry, "objectSid", null);
            //may be empty at case of deleted entity
            if (bytes != null)
            {
                sid = new SecurityIdentifier(bytes, 0);
            }

            var guidArray = (byte[])entry.Properties["objectGUID"][0];
            var guid = new Guid(guidArray);

            string displayName = GetPropertyValue<string>(entry, "displayName", "");
            string username = GetPropertyValue<string>(entry, SamAccountName, "");
            string description = GetPropertyValue<string>(entry, "description", null);
            int uac = GetPropertyValue<int>(entry, "UserAccountControl", 0);
            bool obsolete = GetPropertyValue<bool>(entry, "isDeleted", false) || Convert.ToBoolean(uac & 2);

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = username;
            }

            return new ActiveDirectoryEntity
            {
                Name = displayName,
                Guid = guid,
                Sid = sid != null ? sid.ToString() : "",
                Username = username,
                Description = description,
                IsGroup = group,
                Obsolete = obsolete
            };
		}

		private long GetCurrentMembersCount()
		{
			long totalRvmMembers =
				serverCommonEnvironment.Storage.RunQuery(s => serverCommonEnvironment.CommonStorageOperations.CountActiveDirectoryEntries(s));
			logger.DebugFormat("Current members count is {0}", totalRvmMembers);

			return totalRvmMembers;
		}

		private static DirectoryEntry CreateActiveDirectoryRootEntry()
		{
			string nc =
				ConfigEnvironment.GetConfigString("globalCatalogNamingContext",
				                                  "default");
			// "default" means the naming context is read from RootDSE and turned into a global
			// catalog path.
			if(nc == "default")
			{
				using (var domain = new DirectoryEntry("LDAP://RootDSE"))
				{
					object o = domain.Properties["defaultNamingContext"][0];
					string defaultNc = o.ToString();
					nc = string.Format("GC://{0}", defaultNc);
				}
			}
			logger.DebugFormat("Using DC sync path: {0}", nc);

			const AuthenticationTypes securedServerAuthTypes = AuthenticationTypes.Secure | AuthenticationTypes.Encryption | AuthenticationTypes.ReadonlyServer;
			const AuthenticationTypes securedAuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.ReadonlyServer;

			DirectoryEntry entry;
			try
			{
				entry = ConnectToPath(nc, securedServerAuthTypes);
				// Reading NativeObject forces the bind, so a failure with encryption turns up here
				// and the fallback binds without it.
				object o = entry.NativeObject;
				if (o != null && logger.isTraceEnabled)
				{
					logger.TraceFormat("Connection to {0} was successful [{1}]", nc, o);
				}
			}
			catch (Exception)
			{
				entry = ConnectToPath(nc, securedAuthenticationType);
			}
			return entry;
		}

		private static DirectoryEntry ConnectToPath(string path, AuthenticationTypes types)
		{
			// With no user name or password the bind uses the current process's security context.
			return new DirectoryEntry(path, null, null, types);
		}

		/// <summary>
		/// Returns the default when the property is missing or has several values; a value of
		/// another type than T throws on the cast.
		/// </summary>
		public static T GetPropertyValue<T>(SearchResult entry, string propertyName, T defaultValue)
		{
			ResultPropertyCollection propsOfEntry = entry.Properties;
			if(!propsOfEntry.Contains(propertyName))
				return defaultValue;
			ResultPropertyValueCollection prop = propsOfEntry[propertyName];
			if(prop.Count == 1)
				return (T)prop[0];
			return defaultValue;
		}

		private static T GetPropertyValue<T>(DirectoryEntry entry, string propertyName, T defaultValue)
		{
			PropertyCollection propsOfEntry = entry.Properties;
		    if (!propsOfEntry.Contains(propertyName))
		        return defaultValue;
		    PropertyValueCollection prop = propsOfEntry[propertyName];
		    if (prop.Count == 1)
		        return (T)prop[0];
		    return defaultValue;
		}

		private string GetDomainName(string distingusihedName)
		{
			MatchCollection matchCollection = domainRegex.Matches(distingusihedName);

			var sb = new StringBuilder();
			foreach (Match m in matchCollection)
			{
				if(sb.Length > 0)
				{
					sb.Append('.');
				}
				sb.Append(m.Groups[1]);
			}

			return sb.ToString();
		}

		public static IEnumerable<string> GetAllOus()
		{
			//BFS, the extra step doing is because of the SearcBase Attribute behavior
			DirectoryEntry activeDirectoryRootEntry = CreateActiveDirectoryRootEntry();
			var queue = new Queue<DirectoryEntry>();
			var ous = new List<string>();
			queue.Enqueue(activeDirectoryRootEntry);

			while (queue.Any())
			{
				DirectoryEntry current = queue.Dequeue();
				foreach (DirectoryEntry e in current.Children)
				{
					if (IsDomain(e))
					{
						queue.Enqueue(e);
					}
				}

				using(DirectorySearcher ouSearcher = new DirectorySearcher(current, "objectClass=organizationalUnit", null, SearchScope.Subtree))				{
					using (SearchResultCollection results = ouSearcher.FindAll())
					{
						foreach (SearchResult result in results)
						{
							string s = result.Path.Replace("GC://", string.Empty);
							ous.Add(s);
						}
					}
				}
			}
			return ous;
		}

		public static IList<string> GetMatchingMachines(string filter)
		{
			//BFS, the extra step doing is because of the SearcBase Attribute behavior
			DirectoryEntry activeDirectoryRootEntry = CreateActiveDirectoryRootEntry();
			var queue = new Queue<DirectoryEntry>();
			var users = new List<string>();
			queue.Enqueue(activeDirectoryRootEntry);
			// The escaped value is matched against samAccountName with a "$" appended; "*" is not
			// escaped, so it still works as a wildcard.
			var machineFilter =
				"(&(objectCategory=computer)(samAccountName=" + EscapeFilterValue(filter) + "$))";
			while (queue.Any())
			{
				DirectoryEntry current = queue.Dequeue();
				using (current)
				{
					foreach (DirectoryEntry e in current.Children.Cast<DirectoryEntry>().Where(IsDomain))
					{
						queue.Enqueue(e);
					}

					using (var entry = new DirectoryEntry(current.Path.Replace("GC://", "LDAP://")))
					using (var directorySearcher = new DirectorySearcher(entry, machineFilter,
																		 new[] { SamAccountName, "name" })
					{
					})						
					using (var results = directorySearcher.FindAll())
					{
						foreach (SearchResult result in results)
						{
							// The machine's "name" value is returned, or "" when that property is
							// missing or has several values.
							string username = GetPropertyValue(result, "name", string.Empty);
							users.Add(username);
						}
					}
				}
			}
			return users;
		}

		private static string EscapeFilterValue(string value)
		{
			// Null or empty input gives "", so the filter then asks for samAccountName equal to
			// "$".
			if (string.IsNullOrEmpty(value))
				return string.Empty;
			var sb = new StringBuilder();
			foreach (char c in value)
			{
				switch (c)
				{
					case '\\':
						sb.Append("\\5c");
						break;
					case '(':
						sb.Append("\\28");
						break;
					case ')':
						sb.Append("\\29");
						break;
					case '\0':
						sb.Append("\\00");
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}

		public void SetServerEnvironment(IServerCommonEnvironment env)
        {
			serverCommonEnvironment = env;
        }

		public string Ou { get; set; }
		
        /// <summary>
        /// Clearing the cookies means the next Start and Run search every domain in full.
        /// </summary>
        public void Stop()
		{
			logger.Debug("Stopping AD sync");
			run = false;
			userCookies.Clear();
			groupCookies.Clear();
			logger.Debug("AD sync stopped");
		}

		public void Start()
		{
			// A second Start while running is ignored, so the flag can't be set twice.
			if (run)
			{
				logger.Debug("Active directory sync process already started... ignoring call...");
				return;
			}

			logger.Debug("Starting AD sync");
			run = true;
		}
	}
}
