/*
 * Reads this product's Windows Installer registration from HKLM below a caller-supplied prefix and
 * collects the registry keys that belong to it. The constructor order matters. FillProductId reads
 * the product code from the upgrade-code key and derives the system product key.
 * FillInstallProperties reads LocalPackage and DisplayVersion under that key. BuildInstallerKeys
 * creates the key list and then calls AddComponents, which appends every component key whose first
 * value names the product.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class InstallationDetails : IInstallationDetails
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(InstallationDetails));
        /// <summary>
        /// Prepended to every path opened through OpenKey.
        /// </summary>
        private readonly string hivePrefix;
        private string systemProductKey;

        public InstallationDetails(string hivePrefix)
        {
            this.hivePrefix = hivePrefix;
            FillProductId();
            FillInstallProperties();
            BuildInstallerKeys();
        }

        private void FillProductId()
        {
            const string upgradeCodesPath = @"Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\B71D62781145E3E4AA6A70F489103818";
            using (INativeKey key = OpenKey(upgradeCodesPath))
            {
                // Exactly one product is expected. With more than one, only a warning is logged
                // and value 0 is used anyway.
                if (key.NumValues != 1)
                {
                    logger.WarnFormat("Unexpected number of product IDs detected ({0}).", key.NumValues);
                }
                var productIdValue = key.GetValue(0);
                // The product code is taken from the value's name, not its data.
                ProductId = productIdValue.name;
            }
            TransformedProductId = ProductIdTransformer.TransformProductIdToUninstallId(ProductId);
            // S-1-5-18 is the LocalSystem SID. The path is stored without the hive prefix; OpenKey
            // adds it when the key is opened.
            systemProductKey = PathUtils.FullPath(@"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products", ProductId);
        }

        private void FillInstallProperties()
        {
            var productPath = PathUtils.FullPath(systemProductKey, "InstallProperties");
            using (INativeKey key = OpenKey(productPath))
            {
                NativeRegistryValue localPackageValue = key.GetValue("LocalPackage");
                LocalPackage = NativeRegistryValue.AsString(localPackageValue);
                NativeRegistryValue displayVersionValue = key.GetValue("DisplayVersion");
                DisplayVersion = NativeRegistryValue.AsString(displayVersionValue);
            }
        }

        private void AddComponents()
        {
            // InstallerKeys must already exist, because each matching component is appended to
            // both lists.
            ComponentKeys = new List<string>();
            using (INativeKey key = OpenKey(@"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components"))
            {
                string[] componentKey = key.GetSubKeyNames();
                foreach (var component in componentKey)
                {
                    string componentPath = PathUtils.FullPath(@"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components", component);
                    AddComponentIfNeeded(componentPath);
                }
            }
        }

        private void AddComponentIfNeeded(string componentPath)
        {
            using (INativeKey key = OpenKey(componentPath))
            {
                // Components with no values are skipped before GetValue(0) is read.
                if (key.NumValues == 0)
                {
                    return;
                }
                NativeRegistryValue zeroIndexValue = key.GetValue(0);
                // Only the first value's name is compared, ignoring case.
                if (String.Compare(zeroIndexValue.name, ProductId, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    InstallerKeys.Add(componentPath);
                    ComponentKeys.Add(componentPath);
                }
            }
        }

        private INativeKey OpenKey(string suffix)
        {
            // Opens HKEY_LOCAL_MACHINE at the prefix joined with the suffix, with read and
            // enumerate rights only.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath(hivePrefix, suffix),
                                        RegSAM.Read | RegSAM.EnumerateSubKeys | RegSAM.QueryValue);
        }

        private void BuildInstallerKeys()
        {
            var upgradeCodeKey = PathUtils.FullPath(@"Classes\Installer\UpgradeCodes", "B71D62781145E3E4AA6A70F489103818");
            var productDataKey = PathUtils.FullPath(@"\Classes\Installer\Products", ProductId);
            var componentsKey = PathUtils.FullPath(@"\Classes\Installer\Features", ProductId);
            var uninstallKey = PathUtils.FullPath(@"\Microsoft\Windows\CurrentVersion\Uninstall", TransformedProductId);
            // The collected paths carry no hive prefix. The list has to exist before AddComponents
            // runs, which appends to it.
            InstallerKeys = new List<string>() 
            { 
                upgradeCodeKey,
                // This value is unique, so it's not using the hive prefix.
                @"Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\B71D62781145E3E4AA6A70F489103818",
                componentsKey, 
                productDataKey,
                systemProductKey, 
                uninstallKey 
            };
            AddComponents();
        }

        private string ProductId
        {
            get; set;
        }

        public string TransformedProductId
        {
            get; private set;
        }

        public string LocalPackage
        {
            get; private set;
        }

        public string DisplayVersion
        {
            get; private set;
        }

        public List<string> InstallerKeys
        {
            get; private set;
        }

        public List<string> ComponentKeys
        {
            get; private set;
        }
    }
}
