using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Ralsalia client server permissions constant names.
    /// </summary>
    public static class RalsaliaPermissions
    {
        /// <summary>
        /// This permission defines the minimal permission always given to any user logged in.
        /// </summary>
        public const string Everyone = "Everyone";
        /// <summary>
        /// Permission name to view CVDs in the managed folder in the server. 
        /// </summary>
        public const string ListCvds = "ListCvds";
        /// <summary>
        /// Permission name to provide support for CVDs in the managed 
        /// folder in the server. 
        /// </summary>
        public const string SupportCvds = "SupportCvds";
        /// <summary>
        /// Permission name to manage CVDs in the managed folder in the server. 
        /// </summary>
        public const string AdministerCvds = "AdministerCvds";
        /// <summary>
        /// Permission name to fetch URL for web access to CVDs. 
        /// </summary>
        public const string WebAccessForCvds = "WebAccessForCvds";
        /// <summary>
        /// Permission name to view reference CVDs in the managed folder in the server. 
        /// </summary>
        public const string ListReferenceCvds = "ListReferenceCvds";
        /// <summary>
        /// Permission name to manage reference CVDs in the managed 
        /// folder in the server. 
        /// </summary>
        public const string AdministerReferenceCvds = "AdministerReferenceCvds";
        /// <summary>
        /// Permission name to view devices. 
        /// </summary> 
        public const string ListDevices = "ListDevices";
        /// <summary>
        /// Permission name to support devices.
        /// </summary>
        public const string SupportDevices = "SupportDevices";
        /// <summary>
        /// Permission name to manage devices. 
        /// </summary>
        public const string AdministerDevices = "AdministerDevices";
        /// <summary>
        /// Permission name to view layers.
        /// </summary>
        public const string ListBaseImages = "ListBaseImages";
        /// <summary>
        /// Permission name to manage layers. Implies ListBaseImages permission.
        /// </summary>
        public const string AdministerBaseImages = "AdministerBaseImages";
        /// <summary>
        /// Permission name to list the driver library.
        /// </summary>
        public const string ListDriverStore = "ListDriverStore";
        /// <summary>
        /// Permission name to administer the driver library.
        /// </summary>
        public const string AdministerDriverStore = "AdministerDriverStore";
        /// <summary>
        /// Permission name to view policies. 
        /// </summary>
        public const string ListPolicies = "ListPolicies";
        /// <summary>
        /// Permission name to manage policies. Implies ListPolicies permission.
        /// </summary>
        public const string AdministerPolicies = "AdministerPolicies";
        /// <summary>
        /// Permission name to set a factory policy. Implies AdministerPolicies permission.
        /// </summary>
        public const string SetFactoryPolicy = "SetFactoryPolicy";
        /// <summary>
        /// Permission name to view layer automatic generation rules.
        /// </summary>
        public const string ListBiRules = "ListBiRules";
        /// <summary>
        /// Permission name to manage layer automatic generation rules. Implies ListBiRules permission.
        /// </summary>
        public const string AdministerBiRules = "AdministerBiRules";
        /// <summary>
        /// Permission name to manage device/ref-cvd collections.
        /// </summary>
        public const string AdministerCollections = "AdministerCollections";
        /// <summary>
        /// Permission name to view events.
        /// </summary>
        public const string ListEvents = "ListEvents";
        /// <summary>
        /// Permission name to manage events. Implies ListEvents permission.
        /// </summary>
        public const string AdministerEvents = "AdministerEvents";
        /// <summary>
        /// Permission name to view transactions.
        /// </summary>
        public const string ListTransactions = "ListTransactions";
        /// <summary>
        /// Permission name to manage transactions. Implies ListTransactions permission.
        /// </summary>
        public const string AdministerTransactions = "AdministerTransactions";
        /// <summary>
        /// Permission name to view security roles.
        /// </summary>
        public const string ListSecurityRoles = "ListSecurityRoles";
        /// <summary>
        /// Permission name to manage security roles. Implies ListSecurityRoles permission.
        /// </summary>
        public const string AdministerSecurityRoles = "AdministerSecurityRoles";
        /// <summary>
        /// Permission name to manage security groups.
        /// </summary>
        public const string AdministerSecurityGroups = "AdministerSecurityGroups";
        /// <summary>
        /// Permission name to view tasks.
        /// </summary>
        public const string ListTasks = "ListTasks";
        /// <summary>
        /// Permission name to manage tasks. Implies ListTasks permission.
        /// </summary>
        public const string AdministerTasks = "AdministerTasks";
        ///<summary>
        ///Permission to list server configuration.
        ///</summary>
        public const string ListConfiguration = "ListLicense";
        ///<summary>
        ///Permission to administer server configuration. Implies ListConfiguration permission.
        ///</summary>
        public const string AdministerConfiguration = "AdministerLicense";

        /// <summary>
        /// Permission to list minimal restore set.
        /// </summary>
        public const string ListMinimalSet = "ListMinimalSet";
        /// <summary>
        /// Permission to administer minimal restore set. Implies ListMinimalSet permission.
        /// </summary>
        public const string AdministerMinimalSet = "AdministerMinimalSet";

        /// <summary>
        /// Permission to view dashboard.
        /// </summary>
        public const string ViewDashboard = "ViewDashboard";

        /// <summary>
        /// Base permission given to all users that logged into the management service.
        /// </summary>
        public const string BasePermission = "BasePermission";

        /// <summary>
        /// Permission to administer CVDs in a collection.
        /// </summary>
        public const string AdministerCollectionCvds = "AdministerCollectionCvds";

        /// <summary>
        /// Permission to view reports.
        /// </summary>
        public const string ListReports = "ListReports";

        /// <summary>
        /// Permission to administer reports. Implies ListReports permission.
        /// </summary>
        public const string AdministerReports = "AdministerReports";

        /// <summary>
        /// Holds all permission names.
        /// </summary>
        public static readonly IList<string> PermissionsNames;

        /// <summary>
        /// Every public string constant declared in this class is gathered by reflection, so adding
        /// a constant makes it a permission name automatically. Everyone is left out.
        /// </summary>
        static RalsaliaPermissions()
        {
            PermissionsNames = new List<string>();
            // GetFields() returns only public fields, including static ones. This includes
            // PermissionsNames, but that field is an IList, not a string, so the type check
            // filters it out.
            FieldInfo[] fieldInfos = typeof (RalsaliaPermissions).GetFields();
            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                // The field name is compared with the value "Everyone", ignoring case. This works
                // because the Everyone constant is named the same as its value.
                if (fieldInfo.IsPublic && fieldInfo.FieldType == typeof (string) && !StringUtils.EqualsIgnoreCase(fieldInfo.Name, Everyone))
                {
                    // GetRawConstantValue only works on const fields. A public static readonly
                    // string added here would throw during type initialization.
                    string permissionString = (string) fieldInfo.GetRawConstantValue();
                    // The stored value can differ from the constant's name. For example,
                    // ListConfiguration stores "ListLicense", and roles are matched on these
                    // values.
                    PermissionsNames.Add(permissionString);
                }
            }
        }
    }
}
