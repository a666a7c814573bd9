using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Utils
{
    /// <summary>
    /// Reads the Active Directory membership a device reports: distinguished names separated by
    /// ';' (its organizational unit, then its groups), such as
    /// "OU=Sales,DC=corp,DC=com;CN=Finance,OU=Groups,DC=corp,DC=com".
    /// </summary>
    public static class AdParser
    {
        /// <summary>
        /// One group per distinct name: Name is its CN, OrganizationalUnit its first OU,
        /// FullOrganizationalUnit the name from that OU on, and Domain its DC parts joined by
        /// '.'. An empty text gives no groups.
        /// </summary>
        public static IList<AdGroup> Parse(string activeDirectoryGroups)
        {
            var groups = new List<AdGroup>();
            foreach (string distinguishedName in activeDirectoryGroups.Split(';').Select(n => n.Trim()).Where(n => n.Length > 0).Distinct())
            {
                groups.Add(ParseDistinguishedName(distinguishedName));
            }
            return groups;
        }

        private static AdGroup ParseDistinguishedName(string distinguishedName)
        {
            IList<string> parts = SplitUnescaped(distinguishedName);
            var group = new AdGroup { FullName = distinguishedName, Name = string.Empty, OrganizationalUnit = string.Empty };
            var domain = new List<string>();
            int firstOu = -1;
            for (int i = 0; i < parts.Count; i++)
            {
                string part = parts[i];
                int equals = part.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = part.Substring(0, equals).Trim().ToUpperInvariant();
                string value = part.Substring(equals + 1).Trim();
                if (key == "CN" && group.Name.Length == 0)
                {
                    group.Name = value;
                }
                else if (key == "OU" && firstOu < 0)
                {
                    firstOu = i;
                    group.OrganizationalUnit = value;
                }
                else if (key == "DC")
                {
                    domain.Add(value);
                }
            }
            group.FullOrganizationalUnit = firstOu < 0 ? string.Empty : string.Join(",", parts.Skip(firstOu));
            group.Domain = string.Join(".", domain);
            return group;
        }

        /// <summary>
        /// The comma-separated parts of a distinguished name; an escaped comma ("\,") stays in
        /// its part.
        /// </summary>
        private static IList<string> SplitUnescaped(string distinguishedName)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < distinguishedName.Length; i++)
            {
                char c = distinguishedName[i];
                if (c == '\\' && i + 1 < distinguishedName.Length)
                {
                    current.Append(c).Append(distinguishedName[++i]);
                }
                else if (c == ',')
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            parts.Add(current.ToString());
            return parts;
        }
    }
}
