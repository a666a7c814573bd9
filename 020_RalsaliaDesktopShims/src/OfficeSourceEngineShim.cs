using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.EventCodes;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /**
     <summary>
     	Fixes source engine issues when moving images between processors (x86 to x64)
     </summary>
     */
    public class OfficeSourceEngineShim : IOnPreCommit
    {
        /// <summary>
        /// Path prefix of the loaded merged software hive for this commit; set on every pre-commit
        /// before any key is read.
        /// </summary>
        private string softwareHivePrefix;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            Initialize(commitParameters);
            Go();
        }

        private void Initialize(CommitParameters commitParameters)
        {
            softwareHivePrefix = commitParameters.LoadedMergedSoftwareHive;
        }

        /**
        <summary>
        	Source engine requests are kept in Delivery\SourceEngine\Downloads under "Wow6432Node" and non "Wow6432Node".
        	In this method all subkeys are checked for "bad image" criteria. If found we nuke the source engine request.
        </summary>
        */
        private void Go()
        {
            // Both views are scanned because an entry can sit under either the native or the
            // 32-bit registry view, and a bad entry in either must be removed.
            CheckForBadSubkeys(@"\Microsoft\Office\Delivery\SourceEngine\Downloads\");
            CheckForBadSubkeys(@"\Wow6432Node\Microsoft\Office\Delivery\SourceEngine\Downloads\");
        }

        /**
         <summary>
         Loop through the SourceEngines subkeys and check if there is a bad image under it.
         </summary>
         */
        private void CheckForBadSubkeys(string downloadsKeyPath)
        {
            string fullDownloadsKeyPath = PathUtils.FullPath(softwareHivePrefix, downloadsKeyPath);
            // A missing Downloads key means there are no download entries in this view, so nothing
            // is removed.
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullDownloadsKeyPath, Win32Defs.RegSAM.Read))
            {
                if (key == null)
                {
                    return;
                }

                // The subkey names are read once up front, so removing a subkey inside the loop
                // does not disturb the enumeration.
                string[] subKeyNames = key.GetSubKeyNames();
                foreach (string subKey in subKeyNames)
                {
                    NukeKeyIfNeeded(fullDownloadsKeyPath, subKey);
                }

            }
        }

        private void NukeKeyIfNeeded(string fullDownloadsKeyPath, string componentKeyPath)
        {
            string keyName = PathUtils.FullPath(fullDownloadsKeyPath, componentKeyPath);
            if (ShouldNukeKey(keyName))
            {
                T.Self.NukeRegistryKey(keyName);
            }
        }

        /**
         <summary>
         Look for the 'Type' registry value.
         in case the 'Type' registry value does not exist - this image is considered bad, 
         we instruct nuking it and the source engine redownload it.
         </summary>
         */
        private bool ShouldNukeKey(string keyPath)
        {
            using (INativeKey subKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read))
            {
                // An entry without a "Type" value counts as bad and is removed whole; any entry
                // that has the value, whatever it holds, is kept.
                if (subKey == null)
                {
                    return false;
                }

                NativeRegistryValue typeValue = subKey.GetValue("Type");
                return typeValue == null;
            }
        }

    }
}
