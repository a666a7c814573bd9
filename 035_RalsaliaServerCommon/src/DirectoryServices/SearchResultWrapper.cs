using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.DirectoryServices
{
    /// <summary>
    /// One user or group found in the directory: an LDAP search result, whose loaded properties
    /// are read, or a WinNT entry, whose own properties are read.
    /// </summary>
    public class SearchResultWrapper : ISearchResultWrapper
    {
        private static readonly Regex domainComponent = new Regex("DC=([^,]+)", RegexOptions.IgnoreCase);
        private const int AccountDisabled = 2;

        private readonly SearchResult searchResult;
        private readonly DirectoryEntry entry;

        public SearchResultWrapper(SearchResult searchResult)
        {
            this.searchResult = searchResult;
            Properties = searchResult.Properties;
        }

        public SearchResultWrapper(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public ResultPropertyCollection Properties { get; set; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return searchResult != null ? searchResult.GetDirectoryEntry() : entry;
        }

        /// <summary>
        /// The member as the directory holds it; it is obsolete where it is deleted or disabled. A
        /// user that is not obsolete comes with the SIDs of the groups it belongs to. An LDAP result
        /// without a GUID gives no member.
        /// </summary>
        public ActiveDirectoryEntity BuildAdMember(ISearchResultWrapper result, bool isGroup, out IList<string> groupSids, out long usnChanged)
        {
            groupSids = new List<string>();
            usnChanged = Convert.ToInt64(Value(result, "uSNChanged") ?? 0L);
            var guid = Value(result, "objectGUID") as byte[];
            if (guid == null && result.Properties != null)
            {
                return null;
            }

            var sid = Value(result, "objectSid") as byte[];
            var username = (string)(Value(result, "sAMAccountName") ?? Value(result, "Name"));
            var member = new ActiveDirectoryEntity
            {
                Guid = guid != null ? new Guid(guid) : result.GetDirectoryEntry().Guid,
                Sid = sid != null ? new SecurityIdentifier(sid, 0).Value : string.Empty,
                Username = username,
                Name = (string)Value(result, "cn") ?? username,
                Description = (string)Value(result, "description"),
                DomainName = string.Join(".", domainComponent.Matches((string)Value(result, "distinguishedName") ?? string.Empty)
                    .Cast<Match>().Select(m => m.Groups[1].Value)),
                IsGroup = isGroup,
                Obsolete = Convert.ToBoolean(Value(result, "isDeleted") ?? false)
                           || (Convert.ToInt32(Value(result, "userAccountControl") ?? 0) & AccountDisabled) != 0
            };
            if (!isGroup && !member.Obsolete)
            {
                groupSids = GroupSids(result.GetDirectoryEntry(), result.Properties != null);
            }
            return member;
        }

        /// <summary>
        /// A member found by a search for deleted or disabled objects: always obsolete.
        /// </summary>
        public ActiveDirectoryEntity BuildDeletedAdMember(ISearchResultWrapper result, bool isGroup, out IList<string> groupSids, out long usnChanged)
        {
            // Built as a group, so that no memberships are asked of an object that no longer has any.
            ActiveDirectoryEntity member = BuildAdMember(result, true, out groupSids, out usnChanged);
            if (member != null)
            {
                member.IsGroup = isGroup;
                member.Obsolete = true;
            }
            return member;
        }

        /// <summary>
        /// The first value of a property, or null where the result does not hold it.
        /// </summary>
        private static object Value(ISearchResultWrapper result, string name)
        {
            if (result.Properties != null)
            {
                var values = result.Properties[name];
                return values.Count > 0 ? values[0] : null;
            }
            var entryValues = result.GetDirectoryEntry().Properties[name];
            return entryValues.Count > 0 ? entryValues[0] : null;
        }

        /// <summary>
        /// A domain user's groups are its token groups; a local user's are the groups the WinNT
        /// provider lists for it.
        /// </summary>
        private static IList<string> GroupSids(DirectoryEntry user, bool domain)
        {
            if (domain)
            {
                user.RefreshCache(new[] { "tokenGroups" });
                return user.Properties["tokenGroups"].Cast<byte[]>().Select(b => new SecurityIdentifier(b, 0).Value).ToList();
            }
            return ((IEnumerable)user.Invoke("Groups")).Cast<object>()
                .Select(g => new DirectoryEntry(g).Properties["objectSid"].Value as byte[])
                .Where(b => b != null).Select(b => new SecurityIdentifier(b, 0).Value).ToList();
        }
    }
}
