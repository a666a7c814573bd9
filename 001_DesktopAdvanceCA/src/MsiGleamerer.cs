/*
 * Finds the product ids listed as value names under one upgrade code in the Classes and
 * CurrentVersion installer trees. For each product that has no Uninstall entry, it deletes that
 * product's registry traces. Go collects and de-duplicates the ids, then handles each one in turn.
 * ProductIdTransformer turns the id into a braced GUID, which is looked up under Uninstall in the
 * 64-bit registry view. If it is absent, the Products subkeys and upgrade-code values are deleted
 * through RegistryUtils, and failures are logged per id and per registry item.
 */
using System;
using System.Linq;
using System.Text;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Desktop.AdvanceCA
{
    public class MsiGleamerer
    {
    /// <summary>
    /// Both paths name the same upgrade-code key in the two trees; its value names are read as
    /// product ids and later deleted one by one.
    /// </summary>
    private const string mirageClassesUpgradeCodeKeyPath = @"SOFTWARE\Classes\Installer\UpgradeCodes\B71D62781145E3E4AA6A70F489103818";
    private const string mirageCurrentVersionUpgradeCodeKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\B71D62781145E3E4AA6A70F489103818";
    private const string classesProductsKeyPrefix = @"SOFTWARE\Classes\Installer\Products";
    /// <summary>
    /// Products subkeys are named by the same 32-character id as the upgrade-code values, so the id
    /// is appended unchanged when deleting.
    /// </summary>
    private const string currentVersionProductsKeyPrefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        const string uninstallPrefix = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        readonly Session session;
        readonly RegistryUtils registryUtils;

        public MsiGleamerer(Session session)
        {
            this.session = session;
            this.registryUtils = new RegistryUtils(session);
        }

        public ActionResult Go()
        {
            var mirageProducdIds = GetMirageProductIds();
            session.Log("Found {0} mirage product ids: {1}", mirageProducdIds.Length, string.Join(" , ",mirageProducdIds));
            // Success is returned however many ids fail, since per-id failures are caught and only
            // logged below.
            FixMsiDb(mirageProducdIds);
            return ActionResult.Success;
        }

        private string[] GetMirageProductIds()
        {
            session.Log("Searching for Mirage installation instances");
            var mirageProducdIdsFromClasses = GetValuesUnderKey(mirageClassesUpgradeCodeKeyPath);
            var mirageProducdIdsFromCurrentVersion = GetValuesUnderKey(mirageCurrentVersionUpgradeCodeKeyPath);
            // Case-insensitive Distinct makes an id listed in both trees, even in different case,
            // be processed once; a missing key contributes an empty array.
            return mirageProducdIdsFromClasses
                .Concat(mirageProducdIdsFromCurrentVersion)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        static string[] GetValuesUnderKey(string keyPath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key == null)
                    return new string[0];

                return key.GetValueNames();
            }
        }

        void FixMsiDb(string[] mirageProducdIds)
        {
            session.Log("Starting to fix MsiDb");
            foreach (var mirageProducdId in mirageProducdIds)
            {
                // An exception for one id is caught and logged, and the loop moves on to the next.
                SafeFixSingleProductId(mirageProducdId);
            }
        }

        void SafeFixSingleProductId(string mirageProducdId)
        {
            try
            {
                UnsafeFixSingleProductId(mirageProducdId);
            }
            catch (Exception ex)
            {
                session.Log("Failed to fix product id: {0}. Error: {1}", mirageProducdId, ex.Message);
            }
        }

        void UnsafeFixSingleProductId(string mirageProductId)
        {
            // Returns null for ids that are not exactly 32 characters; concatenating null below
            // then yields the bare Uninstall key path.
            var transformedProductId = ProductIdTransformer.TransformProductIdToUninstallId(mirageProductId);
            session.Log("Checking ProductId {0} (UninstallId {1} )", mirageProductId, transformedProductId);

            // An existing Uninstall entry leaves the product's registration untouched; only ids
            // without one are cleaned.
            if (UninstallableProductId(transformedProductId))
            {
                session.Log("Product {0} is uninstallable, skipping", mirageProductId);
                return;
            }
            CleanAbandonedMirageProductId(mirageProductId);
        }

        void CleanAbandonedMirageProductId(string mirageProductId)
        {
            session.Log("Cleaning abandoned Mirage product id: {0}", mirageProductId);
            // Each deletion is caught separately in RegistryUtils, so an error such as a missing
            // subkey is logged without stopping the remaining deletions.
            registryUtils.SafeNukeSubKey(classesProductsKeyPrefix, mirageProductId);
            registryUtils.SafeNukeSubKey(currentVersionProductsKeyPrefix, mirageProductId);
            registryUtils.SafeNukeValue(mirageClassesUpgradeCodeKeyPath, mirageProductId);
            registryUtils.SafeNukeValue(mirageCurrentVersionUpgradeCodeKeyPath, mirageProductId);
        }

        bool UninstallableProductId(string transformedProductId)
        {
            var uninstallKeyPath = uninstallPrefix + transformedProductId;

            // Opens with the 64-bit view flag through the native API, so a 32-bit process sees the
            // 64-bit Uninstall key rather than a redirected copy.
            return RegistryUtils.IsKeyExistsWithoutWowRedirection(uninstallKeyPath);
        }
    }

    public class ProductIdTransformer
    {
        public const int ProductIdLength = 32;

        public static string TransformProductIdToUninstallId(string productId)
        {
            if (productId.Length != ProductIdLength)
            {
                return null;
            }

            var guid = ToGuid(productId);
            // For example, 0123456789ABCDEF0123456789ABCDEF becomes
            // {01234567-89AB-CDEF-0123-456789ABCDEF}, transforms to
            // 76543210BA98FEDC1032547698BADCFE, and is returned as
            // {76543210-BA98-FEDC-1032-547698BADCFE}.
            return ToGuid(Transform(guid));
        }

        /// <summary>
        /// AABBCCDDEEFFGGHHIIJJKKLLMMNNOOPP
        /// {AABBCCDD-EEFF-GGHH-IIJJ-KKLLMMNNOOPP} 
        /// </summary>
        static string ToGuid(string str)
        {
            var guid = new StringBuilder();
            guid.Append("{");
            guid.Append(str.Substring(0, 8));
            guid.Append("-");
            guid.Append(str.Substring(8, 4));
            guid.Append("-");
            guid.Append(str.Substring(12, 4));
            guid.Append("-");
            guid.Append(str.Substring(16, 4));
            guid.Append("-");
            guid.Append(str.Substring(20, 12));
            guid.Append("}");
            return guid.ToString();
        }

        /// <summary>
        /// Transforms a guid of form {AABBCCDD-EEFF-GGHH-IIJJ-KKLLMMNNOOPP} to a string without braces and dashes,
        /// where the first three groups are reversed character by character and in the last two groups
        /// each pair of adjacent characters is swapped
        /// </summary>
        static string Transform(string guid)
        {
            var parts = SplitGuid(guid);

            var transformed = new StringBuilder();
            transformed.Append(Mirror(parts[0]));
            transformed.Append(Mirror(parts[1]));
            transformed.Append(Mirror(parts[2]));
            // Groups four and five have 4 and 12 characters, both even, so Switch never reads past
            // the end.
            transformed.Append(Switch(parts[3]));
            transformed.Append(Switch(parts[4]));
            return transformed.ToString();
        }

        static string Mirror(string str)
        {
            var mirrored = new StringBuilder();
            for (var i = str.Length - 1; i >= 0; i--)
            {
                mirrored.Append(str[i]);
            }
            return mirrored.ToString();
        }

        static string Switch(string str)
        {
            var switched = new StringBuilder();
            for (var i = 0; i < str.Length; i += 2)
            {
                switched.Append(str[i + 1]);
                switched.Append(str[i]);
            }
            return switched.ToString();
        }

        static string[] SplitGuid(string guid)
        {
            var noParen = guid.Substring(1, guid.Length - 2);
            return noParen.Split('-');
        }
    }
}
