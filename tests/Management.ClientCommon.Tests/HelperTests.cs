using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Xunit;

namespace Management.ClientCommon.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// A console environment that only knows the OS flow tables.
        /// </summary>
        private class OsFlowsOnly : RealProxy
        {
            public OsFlowsOnly() : base(typeof(IClientEnvironmentProvider))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var result = call.MethodName == "get_OsFlowUtils" ? new OsFlowUtils() : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void AnActionIsAllowedOnlyByItsPermissionOnThatServer()
        {
            var permissions = new PermissionsListInfo();
            permissions.SetPermission("AdministerLicense", true);
            UserActionPermissions.AddServerUserPermissions("server-a", permissions);

            Assert.True(UserActionPermissions.ActionPermission("server-a", UserActions.MoveCvd));
            Assert.False(UserActionPermissions.ActionPermission("server-a", UserActions.DeleteCvd));
            Assert.False(UserActionPermissions.ActionPermission("server-b", UserActions.MoveCvd));
            UserActionPermissions.RemoveServerUserPermissions("server-a");
            Assert.False(UserActionPermissions.ActionPermission("server-a", UserActions.MoveCvd));
        }

        [Fact]
        public void ARestorePreselectsOverwriteUnlessTheWindowsLicenseIsOem()
        {
            ClientEnvironment.SetProvider((IClientEnvironmentProvider)new OsFlowsOnly().GetTransparentProxy(), null);
            var device = new ContainerInfo { OsVersion = (int)OSVersion.Win10x64 };
            var cvd = new ManagementCvdInfo { OsVersion = (int)OSVersion.Win10x64, OsLicenseType = "Retail" };
            bool overwriteEnabled, overwrite, keepEnabled, keep, userOnlyEnabled, userOnly;

            RestoreOptionsHelper.GetStatus(cvd, device, out overwriteEnabled, out overwrite, out keepEnabled, out keep, out userOnlyEnabled, out userOnly);
            Assert.True(overwriteEnabled && overwrite && !keep && !userOnly);

            cvd.OsLicenseType = "Windows OEM";
            RestoreOptionsHelper.GetStatus(cvd, device, out overwriteEnabled, out overwrite, out keepEnabled, out keep, out userOnlyEnabled, out userOnly);
            Assert.True(overwriteEnabled && !overwrite);
            Assert.Equal(keepEnabled, keep);
        }

        [Fact]
        public void OnlyUserRulesAreSavedAndVolumeListsGetColons()
        {
            var factory = new RulesDirectory { path = @"%anyvolume%", filter = "*.tmp", recursive = true };
            var user = new RulesDirectory { path = @"c:\data", filter = "*", recursive = true };
            var rules = PolicyWizardHelper.InitDataList(new[] { user });
            PolicyWizardHelper.AddFactoryToLists(rules, new[] { factory });

            Assert.Equal(new[] { user }, PolicyWizardHelper.ToUserRulesArray(rules));
            PolicyWizardHelper.RemoveFactoryFromList(rules);
            Assert.Single(rules);
            Assert.Equal(new[] { "c:", "d:", "e:" }, PolicyWizardHelper.DeserializeVolumes("c d,e:"));
            Assert.Equal("c:, d:", PolicyWizardHelper.SerializeVolumes(new[] { "c:", "d:" }));
        }

        [Fact]
        public void AllFilesOfAWholeVolumeCannotBeIncludedOrExcludedRecursively()
        {
            var wholeVolume = new RulesDirectory { path = "%systemvolume%", filter = "*.*", recursive = true };
            var oneType = new RulesDirectory { path = "%systemvolume%", filter = "*.txt", recursive = true };

            Assert.NotEmpty(PolicyWizardHelper.ValidateIncludeRule(wholeVolume));
            Assert.Empty(PolicyWizardHelper.ValidateIncludeRule(oneType));
            Assert.NotEmpty(PolicyWizardHelper.ValidateExcludeRule(oneType));
            Assert.Empty(PolicyWizardHelper.ValidateExcludeRule(new RulesDirectory { path = @"c:\temp", filter = "*", recursive = true }));
        }

        [Fact]
        public void AnOfficeKeyIsFiveGroupsOfFiveOrLeftEmpty()
        {
            Assert.True(OfficeKeyValidator.IsValid(new LicenseKey { License = " ABCDE-12345-ABCDE-12345-ABCDE " }));
            Assert.True(OfficeKeyValidator.IsValid(new LicenseKey { License = "" }));
            Assert.False(OfficeKeyValidator.IsValid(new LicenseKey { License = "ABCDE-12345-ABCDE-12345" }));
        }

        [Fact]
        public void ASubnetMaskCountsItsLeadingOnes()
        {
            Assert.Equal(24u, IPAddressHelper.SubnetToCIDR("255.255.255.0"));
            Assert.Equal(17u, IPAddressHelper.SubnetToCIDR("255.255.128.0"));
        }
    }
}
