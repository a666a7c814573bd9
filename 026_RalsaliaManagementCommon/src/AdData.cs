using System;
using System.Linq;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The Active Directory data the console offers when filtering and naming devices: the domain
    /// names, and the organizational units and groups by short and full name.
    /// </summary>
    [Serializable]
    public class AdData
    {
        public string[] Domains { get; set; }

        public NamePair[] OrganizationalUnits { get; set; }

        public NamePair[] Groups { get; set; }

        public string[] GetOrganizationalUnitNames()
        {
            return FullNames(OrganizationalUnits);
        }

        public string[] GetGroupNames()
        {
            return FullNames(Groups);
        }

        private static string[] FullNames(NamePair[] pairs)
        {
            return pairs == null ? new string[0] : pairs.Select(pair => pair.FullName).ToArray();
        }
    }

    /// <summary>
    /// A directory object's short name and its full (distinguished) name.
    /// </summary>
    [Serializable]
    public class NamePair
    {
        public string Name { get; set; }

        public string FullName { get; set; }
    }
}
