using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Desktop.AdvanceCA.Tests
{
    // Runs on Mono's emulated HKEY_LOCAL_MACHINE, with the installer played by MsiHost.
    public class CustomActionTests : IDisposable
    {
        const string EntryPoint = "Desktop.AdvanceCA!Desktop.AdvanceCA.CustomActions.FixMirageInMsiDb";
        const string ClassesUpgradeCode = @"SOFTWARE\Classes\Installer\UpgradeCodes\B71D62781145E3E4AA6A70F489103818";
        const string CurrentVersionUpgradeCode = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\B71D62781145E3E4AA6A70F489103818";
        const string ClassesProducts = @"SOFTWARE\Classes\Installer\Products";
        const string IdA = "0123456789ABCDEF0123456789ABCDEF";
        const string IdB = "FEDCBA9876543210FEDCBA9876543210";

        public CustomActionTests()
        {
            Dispose();
            MsiHost.Log.Clear();
        }

        public void Dispose()
        {
            foreach (var path in new[] { ClassesUpgradeCode, CurrentVersionUpgradeCode, ClassesProducts })
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }

        static void Create(string path, params string[] valueNames)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
                foreach (var name in valueNames)
                    key.SetValue(name, "");
        }

        [Fact]
        public void Installer_runs_it_over_every_registered_product_id_and_it_succeeds()
        {
            Create(ClassesUpgradeCode, IdA, IdB);
            Create(CurrentVersionUpgradeCode, IdB.ToLowerInvariant());

            Assert.Equal((int)Microsoft.Deployment.WindowsInstaller.ActionResult.Success, MsiHost.Run(EntryPoint));

            Assert.Contains("Starting FixMirageInMsiDb", MsiHost.Log);
            Assert.Contains(MsiHost.Log, line => line.StartsWith("Found 2 mirage product ids: ") && line.Contains(IdA) && line.Contains(IdB));
            Assert.Contains($"Checking ProductId {IdA} (UninstallId {{76543210-BA98-FEDC-1032-547698BADCFE}} )", MsiHost.Log);
            // The uninstall-key check calls advapi32, which only Windows has: the failure is logged
            // for each id on its own, and the next id is still checked.
            Assert.Contains(MsiHost.Log, line => line.StartsWith("Failed to fix product id: " + IdA + ". Error:"));
            Assert.Contains(MsiHost.Log, line => line.StartsWith("Failed to fix product id: " + IdB + ". Error:"));
        }

        [Fact]
        public void Without_upgrade_code_keys_it_finds_no_product_and_succeeds()
        {
            Assert.Equal((int)Microsoft.Deployment.WindowsInstaller.ActionResult.Success, MsiHost.Run(EntryPoint));
            Assert.Contains("Found 0 mirage product ids: ", MsiHost.Log);
        }

        [Fact]
        public void Product_key_is_deleted_with_its_subkeys_and_its_neighbours_stay()
        {
            Create(ClassesProducts + @"\" + IdA + @"\SourceList", "PackageName");
            Create(ClassesProducts + @"\" + IdB);

            new RegistryUtils(MsiHost.NewSession()).SafeNukeSubKey(ClassesProducts, IdA);

            using (var products = Registry.LocalMachine.OpenSubKey(ClassesProducts))
                Assert.Equal(new[] { IdB }, products.GetSubKeyNames().Select(n => n.ToUpperInvariant()));
            Assert.Empty(MsiHost.Log);
        }

        [Fact]
        public void Upgrade_code_value_of_the_product_is_deleted_and_the_others_stay()
        {
            Create(ClassesUpgradeCode, IdA, IdB);

            new RegistryUtils(MsiHost.NewSession()).SafeNukeValue(ClassesUpgradeCode, IdA);

            using (var key = Registry.LocalMachine.OpenSubKey(ClassesUpgradeCode))
                Assert.Equal(new[] { IdB }, key.GetValueNames());
        }

        [Fact]
        public void Missing_key_is_skipped_and_missing_product_is_logged_without_throwing()
        {
            var registryUtils = new RegistryUtils(MsiHost.NewSession());

            registryUtils.SafeNukeSubKey(ClassesProducts, IdA);
            registryUtils.SafeNukeValue(ClassesUpgradeCode, IdA);
            Assert.Empty(MsiHost.Log);

            Create(ClassesProducts);
            Create(ClassesUpgradeCode);
            registryUtils.SafeNukeSubKey(ClassesProducts, IdA);
            registryUtils.SafeNukeValue(ClassesUpgradeCode, IdA);
            Assert.Equal(2, MsiHost.Log.Count);
            Assert.StartsWith("Error while tryin to delete registry key", MsiHost.Log[0]);
            Assert.StartsWith("Error while tryin to delete registry value", MsiHost.Log[1]);
        }
    }
}
