/*
 * Removes broken search-catalog registry entries after a volume snapshot fails with one specific
 * error code. OnSnapshotTaken checks the code. FixContentIndex then opens the ContentIndex
 * Catalogs key under HKEY_LOCAL_MACHINE for reading and passes each subkey name to FixSubKey.
 * FixSubKey deletes, through NukeRegistryKey, every catalog subkey that has no "Location" value.
 */
using System.Security.Cryptography;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    public class ContentIndexFixShim : IOnSnapshotTaken
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ContentIndexFixShim));

        public void OnSnapshotTaken(uint vssError)
        {
            // Only this exact error code triggers the cleanup; any other value, including zero,
            // returns without touching the registry.
            if (vssError != 0x80042318u)
            {
                return;
            }
            FixContentIndex();
        }

        private static void FixContentIndex()
        {
            using (INativeKey catalogs = OpenCatalogsKey())
            {
                if (catalogs == null)
                {
                    return;
                }

                foreach (string subKeyName in catalogs.GetSubKeyNames())
                {
                    FixSubKey(catalogs, subKeyName);
                }
            }
        }

        private static void FixSubKey(INativeKey catalogs, string subKeyName)
        {
            // The read handle is disposed when this using block ends, so the subkey is already
            // closed by the time NukeRegistryKey deletes it; a subkey that has a Location value is
            // left alone.
            using (INativeKey locationKey = catalogs.OpenSubKey(subKeyName, Win32Defs.RegSAM.Read))
            {
                if (HasLocationValue(locationKey))
                {
                    return;
                }
            }

            NukeRegistryKey(subKeyName);
        }

        private static INativeKey OpenCatalogsKey()
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, CatalogsKeyPath(), Win32Defs.RegSAM.Read);
        }

        private static void NukeRegistryKey(string subKeyName)
        {
            // The deletion path is the Catalogs key path joined with the subkey name, and it is
            // logged before deletion.
            string fullPath = PathUtils.FullPath(CatalogsKeyPath(), subKeyName);
            logger.InfoFormat("Cleaning bad key: {0}", fullPath);
            T.Self.NukeRegistryKey(fullPath);
        }

        private static string CatalogsKeyPath()
        {
            return @"System\CurrentControlSet\control\ContentIndex\Catalogs";
        }

        private static bool HasLocationValue(INativeKey appKey)
        {
            NativeRegistryValue appNameValue = appKey.GetValue("Location");
            return appNameValue != null;
        }
    }
}
