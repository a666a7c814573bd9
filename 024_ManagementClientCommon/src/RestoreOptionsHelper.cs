/*
 * Works out which restore modes to offer, and which one to preselect, for a given cvd and
 * container. Each mode is enabled only if the OS flow rules allow it for the container's OS paired
 * with the cvd's OS, and at most one mode ends up checked.
 */
using Management.ClientCommon;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using ManagementCommon = Ralsalia.Common.ManagementStrings;

namespace Management.ClientCommon 
{
    public static class RestoreOptionsHelper
    {
        public static void GetStatus(ManagementCvdInfo cvd, ContainerInfo container, 
            out bool overwriteEnabled, out bool overwriteChecked,
            out bool keepTargetEnabled, out bool keepTargetChecked, out bool keepTargetUOnlyEnabled, out bool keepTargetUOnlyChecked) 
        {
            IOsFlowUtils flow = ClientEnvironment.OsFlowUtils;

            // All three checks use the same OS pair, with the container's OS first.
            overwriteEnabled = flow.IsAllowed(OsFlow.RestoreFull, (OSVersion)container.OsVersion, (OSVersion)cvd.OsVersion);
            keepTargetEnabled = flow.IsAllowed(OsFlow.RestoreApplicationAndSettings, (OSVersion)container.OsVersion, (OSVersion)cvd.OsVersion);
            keepTargetUOnlyEnabled = flow.IsAllowed(OsFlow.RestoreUserData, (OSVersion)container.OsVersion, (OSVersion)cvd.OsVersion);
                
            // A license type containing "oem" in any case, e.g. "OEM_DM", rules out preselecting a
            // full overwrite.
            bool isOem = (cvd.OsLicenseType != null && cvd.OsLicenseType.ToLower().Contains("oem"));

            overwriteChecked = false;
            keepTargetChecked = false;
            keepTargetUOnlyChecked = false;

            // Preference order is full overwrite (non-OEM only), then applications and settings,
            // then user data only; if none of these is enabled, nothing is checked, which includes
            // an OEM cvd whose only enabled mode is overwrite.
            if (!isOem && overwriteEnabled) {
                overwriteChecked = true;
            } else if (keepTargetEnabled) {
                keepTargetChecked = true;
            } else if (keepTargetUOnlyEnabled) {
                keepTargetUOnlyChecked = true;
            }
        }
    }  
}
