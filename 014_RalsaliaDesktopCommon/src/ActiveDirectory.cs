/*
 * Builds lists of directory group names for the current user and the current computer by expanding
 * nested memberships breadth-first from a starting distinguished name. The public methods first
 * get the starting name through guarded lookups that log the failure and return null. They then
 * pass it to GetLdapGroup, which asks SafeGetGroups for the memberOf values of each name it
 * reaches. Failures along the way are logged at trace level and swallowed, so callers get a
 * shorter or empty array rather than an exception.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Common
{
    public class ActiveDirectory
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ActiveDirectory));

        public static string[] GetCurrentUserGroups()
        {
            // If the lookup fails, this is null, and GetLdapGroup turns it into an empty array.
            var currentUser = SafeGetCurrentUser();
            return GetLdapGroup(currentUser).ToArray();
        }

        public static string[] GetCurrentComputerGroups()
        {
            var computer = GetCurrentComputer();
            var groups = GetLdapGroup(computer);
            // The computer's parent container goes in at index 0, ahead of all groups. When the
            // computer lookup failed, both the group list and this value are empty, so the result
            // is an empty array.
            var currentOU = FindOU(computer);
            if (!string.IsNullOrEmpty(currentOU))
            {
                groups.Insert(0, currentOU);
            }
            return groups.ToArray();
        }

        private static string FindOU(string computerName)
        {
            if (string.IsNullOrEmpty(computerName))
            {
                return null;
            }
            // Everything after the first comma is the parent path:
            // "CN=PC1,OU=Labs,DC=example,DC=com" gives "OU=Labs,DC=example,DC=com". A name with no
            // comma gives null.
            var commaIndex = computerName.IndexOf(',');
            if (commaIndex == -1)
            {
                return null;
            }
            return computerName.Substring(commaIndex + 1);
        }

        private static List<string> GetLdapGroup(string entityPath)
        {
            if (String.IsNullOrEmpty(entityPath))
            {
                return new List<string>();
            }
            // Breadth-first walk, so direct groups come first in the result and their parents
            // follow. The starting name itself is never added. Checking all before enqueueing
            // means each group is expanded only once, so a cycle such as A in B and B in A ends
            // instead of looping forever.
            var queue = new Queue<string>();
            var all = new List<string>();
            queue.Enqueue(entityPath);
            while (queue.Count > 0)
            {
                var currentDn = queue.Dequeue();
                var memberships = SafeGetGroups(currentDn);
                foreach (var membership in memberships)
                {
                    if (!all.Contains(membership))
                    {
                        all.Add(membership);
                        queue.Enqueue(membership);
                    }
                }
            }
            return all;
        }

        private static IEnumerable<string> SafeGetGroups(string objectDn)
        {
            try
            {
                return GetGroups(objectDn);
            }
            catch (Exception ex)
            {
                // Returning an empty sequence lets the walk carry on past a group whose
                // memberships cannot be read.
                logger.TraceFormat("GetGroups failed to retrive groups for {0} ({1})", objectDn, ex);
                return new string[0];
            }
        }

        private static IEnumerable<string> GetGroups(string objectDn)
        {
            return T.Self.QueryActiveDirectoryProperty("LDAP://" + objectDn, "memberOf");
        }

        private static string SafeGetCurrentUser()
        {
            try
            {
                return T.Self.CurrentActiveDirectoryUser();
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed to get current user from Active Directory {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the current computer AD DN.
        /// </summary>
        /// <returns>null if got an error while trying to access AD.</returns>
        public static string GetCurrentComputer()
        {
            try
            {
                return T.Self.CurrentActiveDirectoryComputerName();
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed to get current computer from Active Directory {0}", ex);
                return null;
            }
        }
    }
}
