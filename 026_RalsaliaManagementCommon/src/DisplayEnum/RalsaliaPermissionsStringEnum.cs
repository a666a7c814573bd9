/*
 * Builds the lookup from each permission name in RalsaliaPermissions to the localized text shown
 * for it, by calling the inherited Add once per permission in the constructor. The key passed to
 * Add is each constant's string value, and the display text comes from a ManagementStrings method.
 * After all the additions, the constructor compares the number of stored values with
 * RalsaliaPermissions.PermissionsNames, which that class fills by reflection. If the two differ it
 * throws, so both lists must be kept in step.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Holds the Permission enum with displayed string wrappers.
    /// </summary>
    public class RalsaliaPermissionsStringEnum : DisplayEnum<string>
    {
        /// <summary>
        /// Constructs the list of permissions with their display strings.
        /// </summary>
        public RalsaliaPermissionsStringEnum()
        {
                    // There are 37 Add calls, one for every public string constant of
                    // RalsaliaPermissions except Everyone. The reflection-built PermissionsNames
                    // also leaves Everyone out, so Everyone gets no display text here.
                    Add(RalsaliaPermissions.ListCvds,
                        ManagementStrings.ViewCvds());
                    Add(RalsaliaPermissions.SupportCvds,
                        ManagementStrings.SupportCvds());
                    Add(RalsaliaPermissions.AdministerCvds,
                        ManagementStrings.ManageCvds());
                    Add(RalsaliaPermissions.WebAccessForCvds,
                        ManagementStrings.WebAccessForCvds());
                    Add(RalsaliaPermissions.ListReferenceCvds,
                        ManagementStrings.ViewReferenceCvds());
                    Add(RalsaliaPermissions.AdministerReferenceCvds,
                        ManagementStrings.ManageReferenceCvds());
                    Add(RalsaliaPermissions.ListDevices,
                        ManagementStrings.ViewDevices());
                    Add(RalsaliaPermissions.SupportDevices,
                        ManagementStrings.SupportDevices());
                    Add(RalsaliaPermissions.AdministerDevices,
                        ManagementStrings.ManageDevices());
                    Add(RalsaliaPermissions.ListBaseImages,
                        ManagementStrings.ViewLayers());
                    Add(RalsaliaPermissions.AdministerBaseImages,
                        ManagementStrings.ManageLayers());
                    Add(RalsaliaPermissions.ListPolicies,
                        ManagementStrings.ViewCvdPolicies());
                    Add(RalsaliaPermissions.AdministerPolicies,
                        ManagementStrings.ManageCvdPolicies());
                    Add(RalsaliaPermissions.SetFactoryPolicy,
                        ManagementStrings.SetFactoryPolicy());
                    Add(RalsaliaPermissions.ListBiRules,
                        ManagementStrings.ViewLayerRules());
                    Add(RalsaliaPermissions.AdministerBiRules,
                        ManagementStrings.ManageLayerRules());
                    Add(RalsaliaPermissions.AdministerCollections,
                        ManagementStrings.ManageCollections());
                    Add(RalsaliaPermissions.ListEvents,
                        ManagementStrings.ViewEvents());
                    Add(RalsaliaPermissions.AdministerEvents,
                        ManagementStrings.ManageEvents());
                    Add(RalsaliaPermissions.ListTransactions,
                        ManagementStrings.ViewTransactions());
                    Add(RalsaliaPermissions.AdministerTransactions,
                        ManagementStrings.ManageTransactions());
                    Add(RalsaliaPermissions.ListSecurityRoles,
                        ManagementStrings.ViewUsersAndRoles());
                    Add(RalsaliaPermissions.AdministerSecurityRoles,
                        ManagementStrings.ManageSecurityRoles());
                    Add(RalsaliaPermissions.AdministerSecurityGroups,
                        ManagementStrings.ManageSecurityGroups());
                    Add(RalsaliaPermissions.ListTasks,
                        ManagementStrings.ViewTasks());
                    Add(RalsaliaPermissions.AdministerTasks,
                        ManagementStrings.ManageTasks());
                    // The key is the constant's value, not its field name: ListConfiguration
                    // registers under "ListLicense" and AdministerConfiguration below registers
                    // under "AdministerLicense", while the texts shown for them speak of
                    // configuration.
                    Add(RalsaliaPermissions.ListConfiguration,
                        ManagementStrings.ViewConfiguration());
                    Add(RalsaliaPermissions.AdministerConfiguration,
                        ManagementStrings.ManageConfiguration());
                    Add(RalsaliaPermissions.ListMinimalSet,
                        ManagementStrings.ViewMinimalRestoreSet());
                    Add(RalsaliaPermissions.AdministerMinimalSet,
                        ManagementStrings.ManageMinimalRestoreSet());
                    Add(RalsaliaPermissions.ViewDashboard,
                        ManagementStrings.ViewDashboard());
                    // BasePermission is shown with the server-status text rather than a text named
                    // after the permission.
                    Add(RalsaliaPermissions.BasePermission,
                       ManagementStrings.ViewServerStatus());
                    Add(RalsaliaPermissions.AdministerCollectionCvds,
                        ManagementStrings.ManageCollectionCvds());
                    Add(RalsaliaPermissions.AdministerReports,
                        ManagementStrings.ManageReports());
                    Add(RalsaliaPermissions.ListReports,
                        ManagementStrings.ViewReports());
                    // The driver library entries come last here, although their constants sit
                    // earlier in RalsaliaPermissions; the check below looks only at the count, not
                    // the order.
                    Add(RalsaliaPermissions.AdministerDriverStore,
                        ManagementStrings.ManageDriverLibrary());
                    Add(RalsaliaPermissions.ListDriverStore,
                        ManagementStrings.ViewDriverLibrary());
            // Only the counts are compared. A permission constant with no Add call here, for
            // example 38 names against 37 values, makes construction fail, but the check does not
            // look at which keys were added.
            if (RalsaliaPermissions.PermissionsNames.Count != Values.Count)
            {
                // The exception is thrown from the constructor, so no instance of this class can
                // be created while the two lists disagree.
                throw new ArgumentException("One of RalsaliaPermissionsStringEnum enum name was not assigned");
            }
        }
    }
}
