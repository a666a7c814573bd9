/*
 * Maps permission sets to built-in role flags and back. The static constructor builds four
 * reference sets once: the administrator set with every name in
 * RalsaliaPermissions.PermissionsNames switched on, and three sets from fixed name lists.
 * GetRoleByPermissions ORs in the flag of each reference set for which SuperSetOf holds.
 * GetHighestRole then keeps one flag by a fixed priority, and IsRoleAllowed tests flags,
 * optionally after TryParseEnum turns a name into a flag.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Management.Common
{
    public class BuiltInRoleUtils
    {
        /// <summary>
        /// Reference sets built once by the static constructor and only read afterwards; each one
        /// stands for one BuiltInRoles flag in GetRoleByPermissions.
        /// </summary>
        private static readonly PermissionsListInfo adminPermissions;
        private static readonly PermissionsListInfo webHelpDesk;
        private static PermissionsListInfo webProtectionManager;
        private static readonly PermissionsListInfo webImageManager;

        /// <summary>
        /// Name lists that feed the matching reference sets; they must be filled before
        /// SetPermisions runs, which the constructor order ensures.
        /// </summary>
        private static readonly List<string> protectionManagerPermissions;
        private static readonly List<string> helpDeskPermissions;
        private static List<string> webImageManagerPermissions;

        static BuiltInRoleUtils()
        {
            protectionManagerPermissions = new List<string>()
                {
                    "SupportCvds",
                    "SupportDevices",
                    "ListCvds",
                    "ListDevices",
                    "ListPolicies",
                    "AdministerPolicies",
                    "AdministerCvds",
                    "AdministerDevices",
                    "ListBaseImages",
                    "WebAccessForCvds",
                    "AdministerCollectionCvds",
                    "AdministerCollections",
                    "ListTransactions",
                    "ListLicense",
                    "AdministerLicense",
                    "ListReports",
                    "AdministerReports",
                    "ListEvents",
                    "ListTasks"
                };

            helpDeskPermissions = new List<string>()
                {
                    "SupportCvds",
                    "SupportDevices",
                    "ListCvds",
                    "ListDevices",
                    "ListBaseImages",
                    "ListEvents",
                    "ListTasks",
                    "ListTransactions",
                    "ListLicense"
                };

            webImageManagerPermissions = new List<string>
            {
                "SupportCvds",
                "SupportDevices",
                "ListCvds",
                "ListDevices",
                "ListPolicies",
                "AdministerPolicies",
                "AdministerCvds",
                "AdministerDevices",
                "ListBaseImages",
                "AdministerCollectionCvds",
                "AdministerCollections",
                "ListTransactions",
                "ListLicense",
                "AdministerLicense",
                "ListReports",
                "AdministerReports",
                "ListEvents",
                "ListTasks",
                "AdministerTasks",
                "ListReferenceCvds",
                "AdministerReferenceCvds",
                "AdministerBaseImages"                      
            };

            adminPermissions = new PermissionsListInfo();
            // Switches on every known permission name, so the Administrator check compares against
            // the full list of known names.
            foreach (var permissionsName in RalsaliaPermissions.PermissionsNames)
            {
                adminPermissions.SetPermission(permissionsName, true);
            }

            // Runs after all three name lists are assigned; moved above their initializers, these
            // calls would iterate null lists and throw.
            webHelpDesk = SetPermisions(helpDeskPermissions);
            webProtectionManager = SetPermisions(protectionManagerPermissions);
            webImageManager = SetPermisions(webImageManagerPermissions);
        }

        /// <summary>
        /// Builds a fresh PermissionsListInfo with each listed name set to true; names not listed
        /// are left untouched.
        /// </summary>
        private static PermissionsListInfo SetPermisions(List<string> permissions)
        {
            var result = new PermissionsListInfo();
            foreach (var item in permissions)
            {
                result.SetPermission(item, true);
            }
            return result;
        }

        public static BuiltInRoles GetRoleByPermissions(PermissionsListInfo permissions)
        {
            // All four checks run independently, so one input can yield several flags, or None
            // when no check passes. Every one of the nine help-desk names also appears in the
            // image-manager and protection-manager lists.
            BuiltInRoles role = BuiltInRoles.None;

            if (permissions.SuperSetOf(webImageManager))
                role |= BuiltInRoles.WebImageManager;

            if (permissions.SuperSetOf(adminPermissions))
                role |= BuiltInRoles.Administrator;

            if (permissions.SuperSetOf(webHelpDesk))
                role |= BuiltInRoles.WebHelpDesk;

            if (permissions.SuperSetOf(webProtectionManager))
                role |= BuiltInRoles.WebProtectionManager;

            return role;
        }

        /// <summary>
        /// Keeps a single flag by the priority Administrator, WebImageManager,
        /// WebProtectionManager, WebHelpDesk; for example WebHelpDesk | WebImageManager returns
        /// WebImageManager, and a value with none of these flags returns None.
        /// </summary>
        public static BuiltInRoles GetHighestRole(BuiltInRoles role)
        {
            if(IsRoleAllowed(role, BuiltInRoles.Administrator))
                return BuiltInRoles.Administrator;

            if (IsRoleAllowed(role, BuiltInRoles.WebImageManager))
                return BuiltInRoles.WebImageManager;
            
            if (IsRoleAllowed(role, BuiltInRoles.WebProtectionManager))
                return BuiltInRoles.WebProtectionManager;
            
            if (IsRoleAllowed(role, BuiltInRoles.WebHelpDesk))
                return BuiltInRoles.WebHelpDesk;

            return BuiltInRoles.None;
        }

        public static bool IsRoleAllowed(BuiltInRoles roles, BuiltInRoles searchRole)
        {
            // Every bit of searchRole must be present, and a searchRole of None always gives
            // false; e.g. roles Administrator | WebHelpDesk with searchRole WebHelpDesk gives
            // true.
            return (roles & searchRole) == searchRole && searchRole != BuiltInRoles.None;
        }

        public static bool IsRoleAllowed(BuiltInRoles roles, string searchRole)
        {
            // An unparseable name becomes None, which the overload above rejects, so unknown names
            // yield false rather than throwing.
            BuiltInRoles role = TryParseEnum(searchRole);
            return IsRoleAllowed(roles, role);
        }

        public static BuiltInRoles TryParseEnum(string value)
        {
            BuiltInRoles role = BuiltInRoles.None;
            try
            {
                // Enum.Parse ignores case here and also accepts comma-separated flag names and
                // numeric strings; a null, empty or unknown value throws and is swallowed, leaving
                // None.
                BuiltInRoles roleTemp = (BuiltInRoles)Enum.Parse(typeof(BuiltInRoles), value, true);
                if (role != roleTemp)
                {
                    role = roleTemp;
                }
            }
            catch (Exception)
            {

            }
            return role;
        }
    }
}
