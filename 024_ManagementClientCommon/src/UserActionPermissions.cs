/*
 * Client-side permission check. It maps each UserActions value to a server permission name and
 * looks that name up in the permission list stored for each server IP. AddServerUserPermissions
 * stores or replaces a server's list, RemoveServerUserPermissions drops it, and ActionPermission
 * answers whether an action is allowed. Both maps are static, so every caller in the process
 * shares them. A server must be added before any of its actions can return true, because a server
 * with no stored list always answers false.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    /// <summary>
    /// The type initializer fills actionsToPermissions once, before first use, and nothing changes
    /// it afterwards; userPermissions changes with each add or remove.
    /// </summary>
    public static class UserActionPermissions
    {
        /// <summary>
        /// Keyed by the server IP string exactly as passed in, compared ordinally, so two spellings
        /// of the same address are two separate entries.
        /// </summary>
        private static readonly Dictionary<string, PermissionsListInfo> userPermissions = new Dictionary<string, PermissionsListInfo>();
        /// <summary>
        /// Many-to-one: EditBaseImage, RemoveBaseImage and UpgradeBaseImage all map to
        /// AdministerBaseImages, so granting that one permission enables all three actions.
        /// </summary>
        private static readonly Dictionary<UserActions, string> actionsToPermissions = new Dictionary<UserActions, string>();
        /// <summary>
        /// Each action is added with Add, so listing the same UserActions value twice throws
        /// ArgumentException here, which surfaces as a TypeInitializationException on first use of
        /// the class. An action left out of this map makes ActionPermission throw
        /// KeyNotFoundException.
        /// </summary>
        static UserActionPermissions()
        {
            //// View
            actionsToPermissions.Add(UserActions.ViewDashboard, "ViewDashboard");
            // Apart from ViewDashboard, view actions map to List… names, which do not always match
            // the action name: ViewCvds uses ListCvds.
            actionsToPermissions.Add(UserActions.ViewTasks, "ListTasks");
            actionsToPermissions.Add(UserActions.ViewCvds, "ListCvds");
            actionsToPermissions.Add(UserActions.ViewReferenceCvds, "ListReferenceCvds");
            actionsToPermissions.Add(UserActions.ViewPolicies, "ListPolicies");
            actionsToPermissions.Add(UserActions.ViewDevices, "ListDevices");
            actionsToPermissions.Add(UserActions.ViewBaseImages, "ListBaseImages");
            actionsToPermissions.Add(UserActions.ViewDriverStore, "ListDriverStore");
            actionsToPermissions.Add(UserActions.ViewEvents, "ListEvents");
            actionsToPermissions.Add(UserActions.ViewSecurityRoles, "ListSecurityRoles");
            actionsToPermissions.Add(UserActions.ViewTransactions, "ListTransactions");
           
            //// Base image
            actionsToPermissions.Add(UserActions.EditBaseImage, "AdministerBaseImages");
            actionsToPermissions.Add(UserActions.RemoveBaseImage, "AdministerBaseImages");
            actionsToPermissions.Add(UserActions.UpgradeBaseImage, "AdministerBaseImages");
           
            //// Events
            actionsToPermissions.Add(UserActions.AckEvents, "AdministerEvents");
            actionsToPermissions.Add(UserActions.ReinstateEvents, "AdministerEvents");
            actionsToPermissions.Add(UserActions.DeleteEvents, "AdministerEvents");
           
            //// Security roles
            actionsToPermissions.Add(UserActions.ManageGroups, "AdministerSecurityGroups");
           
            //// Policies
            actionsToPermissions.Add(UserActions.EditPolicy, "AdministerPolicies");
            actionsToPermissions.Add(UserActions.DeletePolicy, "AdministerPolicies");
            actionsToPermissions.Add(UserActions.AddPolicy, "AdministerPolicies");

            //// Devices
            actionsToPermissions.Add(UserActions.AssignDevice, "AdministerDevices");
            actionsToPermissions.Add(UserActions.RejectDevice, "AdministerDevices");
            actionsToPermissions.Add(UserActions.RestoreDevice, "AdministerDevices");
            actionsToPermissions.Add(UserActions.ForceUploadDevice, "AdministerDevices");
            actionsToPermissions.Add(UserActions.RemoveDevice, "AdministerDevices");
            // Suspend, system report, resume, wakeup and restart need only SupportDevices, a
            // separate permission from AdministerDevices.
            actionsToPermissions.Add(UserActions.SuspendDevice, "SupportDevices");
            actionsToPermissions.Add(UserActions.SysReport, "SupportDevices");
            actionsToPermissions.Add(UserActions.ResumeDevice, "SupportDevices");
            actionsToPermissions.Add(UserActions.WakeupDevice, "SupportDevices");
            actionsToPermissions.Add(UserActions.RestartDevice, "SupportDevices");
            // The reference-CVD actions in this group need AdministerReferenceCvds, not
            // AdministerDevices.
            actionsToPermissions.Add(UserActions.AssignDeviceToReference, "AdministerReferenceCvds");
            actionsToPermissions.Add(UserActions.ArchiveReferenceCvd, "AdministerReferenceCvds");
            actionsToPermissions.Add(UserActions.ProxyDevice, "AdministerDevices");
            actionsToPermissions.Add(UserActions.AssignBaseImageToReference, "AdministerReferenceCvds");
            actionsToPermissions.Add(UserActions.AssignPolicyToReference, "AdministerReferenceCvds");
            actionsToPermissions.Add(UserActions.DeleteReferenceCvd, "AdministerReferenceCvds");

            //// Tasks
            actionsToPermissions.Add(UserActions.DeleteTasks, "AdministerTasks");

            //// CVDS
            actionsToPermissions.Add(UserActions.CancelTasks, "AdministerCvds");
            // CancelTasks and PauseTasks are checked against AdministerCvds, while DeleteTasks
            // above needs AdministerTasks.
            actionsToPermissions.Add(UserActions.PauseTasks, "AdministerCvds");
            actionsToPermissions.Add(UserActions.AssignBaseImage, "AdministerCvds");
            // SetDriverLibrary needs only SupportCvds, while its reference form needs
            // AdministerReferenceCvds and its collection form needs AdministerCvds.
            actionsToPermissions.Add(UserActions.SetDriverLibrary, "SupportCvds");
            actionsToPermissions.Add(UserActions.SetDriverLibraryToReference, "AdministerReferenceCvds");
            actionsToPermissions.Add(UserActions.AssignPolicy, "AdministerCvds");
            actionsToPermissions.Add(UserActions.DeleteCvd, "AdministerCvds");
            // MoveCvd is checked against AdministerLicense, the same name that ManageConfiguration
            // uses.
            actionsToPermissions.Add(UserActions.MoveCvd, "AdministerLicense");
            actionsToPermissions.Add(UserActions.ArchiveCvd, "AdministerCvds");
            actionsToPermissions.Add(UserActions.EditCvdComment, "SupportCvds");
            actionsToPermissions.Add(UserActions.AddToCollection, "AdministerCollectionCvds");
            actionsToPermissions.Add(UserActions.RemoveFromCollection, "AdministerCollectionCvds");
            actionsToPermissions.Add(UserActions.ChangeCollections, "AdministerCollectionCvds");
            // CaptureLayer is listed with the CVD actions but is checked against
            // AdministerBaseImages.
            actionsToPermissions.Add(UserActions.CaptureLayer, "AdministerBaseImages");

            //// Collections
            actionsToPermissions.Add(UserActions.ManageCollections, "AdministerCollections");
            actionsToPermissions.Add(UserActions.AssignPolicyToCollection, "AdministerCvds");

            //// Collections Cvds
            actionsToPermissions.Add(UserActions.AssignBaseImageToCollection, "AdministerCvds");
            // Enforcing a base image on a collection needs SupportCvds, while assigning one needs
            // AdministerCvds.
            actionsToPermissions.Add(UserActions.EnforceBaseImageToCollection, "SupportCvds");
            actionsToPermissions.Add(UserActions.SetDriverLibraryToCollection, "AdministerCvds");

            //// BI Rules
            actionsToPermissions.Add(UserActions.ViewBiRules, "ListBiRules");
            actionsToPermissions.Add(UserActions.AddBiRules, "AdministerBiRules");
            actionsToPermissions.Add(UserActions.RemoveBiRules, "AdministerBiRules");
            actionsToPermissions.Add(UserActions.SetDefualtBiRules, "AdministerBiRules");

            // System View
            actionsToPermissions.Add(UserActions.ViewConfiguration, "ListLicense");
            // Viewing configuration uses ListLicense, and managing it uses AdministerLicense.
            actionsToPermissions.Add(UserActions.ManageConfiguration, "AdministerLicense");
            actionsToPermissions.Add(UserActions.ViewReports, "ListReports");
            actionsToPermissions.Add(UserActions.GenerateReports, "AdministerReports");
            actionsToPermissions.Add(UserActions.DeleteReports, "AdministerReports");

            //// Driver Store
            actionsToPermissions.Add(UserActions.ImportDriver, "AdministerDriverStore");
            actionsToPermissions.Add(UserActions.ManageFolders, "AdministerDriverStore");
            actionsToPermissions.Add(UserActions.DeleteDriver, "AdministerDriverStore");
            actionsToPermissions.Add(UserActions.AddProfile, "AdministerDriverStore");
            actionsToPermissions.Add(UserActions.RemoveProfile, "AdministerDriverStore");
            actionsToPermissions.Add(UserActions.EditProfile, "AdministerDriverStore");

            actionsToPermissions.Add(UserActions.BlockWebAccess, "WebAccessForCvds");

            actionsToPermissions.Add(UserActions.RunCvdIntegrity, "AdministerCvds");
        }

        /// <summary>
        /// Acts as an upsert: afterwards the server's entry is the given permissions whether or not
        /// one was stored before, so the latest call wins.
        /// </summary>
        public static void AddServerUserPermissions(string serverIP, PermissionsListInfo permissions)
        {
            PermissionsListInfo actions;
            // A null serverIP makes the dictionary throw ArgumentNullException here; an unknown
            // server leaves actions null.
            userPermissions.TryGetValue(serverIP, out actions);
            if (actions == null)
            {
                // This is the first list stored for this server.
                userPermissions.Add(serverIP, permissions);
                return;
            }
            // Replaces the stored list outright; the old list is dropped, not merged.
            userPermissions[serverIP] = permissions;
        }

        /// <summary>
        /// Removing an unknown server does nothing because Dictionary.Remove just returns false;
        /// afterwards ActionPermission answers false for that server.
        /// </summary>
        public static void RemoveServerUserPermissions(string serverIP)
        {
            userPermissions.Remove(serverIP);
        }

        /// <summary>
        /// The result is the stored list's GetPermission for the action's mapped name. Example:
        /// once a list is stored for a server, ActionPermission(server, UserActions.RestartDevice)
        /// looks up SupportDevices and returns that list's answer, while a server that was never
        /// added returns false before the map is read.
        /// </summary>
        public static bool ActionPermission(string serverIP, UserActions action)
        {
            if (!userPermissions.ContainsKey(serverIP))
            {
                return false;
            }
            // Uses the indexer, not TryGetValue, so an action missing from the static map throws
            // KeyNotFoundException instead of returning false.
            string permission = actionsToPermissions[action];
            PermissionsListInfo actions = userPermissions[serverIP];
            return actions.GetPermission(permission);
        }
    }
}
