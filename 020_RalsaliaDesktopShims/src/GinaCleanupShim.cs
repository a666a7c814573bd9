/*
 * Before a commit, removes the GinaDll value from the merged software hive's Winlogon key when the
 * DLL it names isn't in the new local manifest. OnPreCommit stores the commit parameters in a
 * field that Go and its helpers read, so Go depends on that assignment having happened first.
 * SetDriverLibrary commits skip the check entirely. The manifest is scanned node by node and
 * compared case-insensitively with both the raw value and the value joined to the future system
 * directory.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class GinaCleanupShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GinaCleanupShim));

        private CommitParameters parameters;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            logger.TraceFormat("OnPreCommit {0}", commitParameters.Operation);
            if (commitParameters.Operation == CommitOperation.SetDriverLibrary)
            {
                return;
            }

            parameters = commitParameters;
            Go();
        }

        private void Go()
        {
            using (INativeKey winlogonKey = OpenWinlogonKey())
            {
                if (winlogonKey == null)
                {
                    logger.Warn("Missing WinLogon key");
                    return;
                }

                NativeRegistryValue ginaValue = winlogonKey.GetValue("GinaDll");
                // An absent value, or one without data, leaves the key untouched.
                if (ginaValue == null || ginaValue.data == null)
                {
                    logger.Trace("No Gina value, nothing to do");
                    return;
                }

                // Surrounding quotes are trimmed, so "\"custom.dll\"" is compared as custom.dll.
                string ginaPath = NativeRegistryValue.AsString(ginaValue).Trim('\"');
                logger.TraceFormat("Found GinaDll `{0}`", ginaPath);
                if (GinaIsMissing(ginaPath))
                {
                    logger.InfoFormat("Removing GinaDll value because file is missing ({0})", ginaPath);
                    winlogonKey.DeleteValue("GinaDll");
                }
            }
        }

        private INativeKey OpenWinlogonKey()
        {
            string winlogonKey = PathUtils.FullPath(parameters.LoadedMergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion\Winlogon");
            // Opened with full access because the value may be deleted through this same handle.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, winlogonKey, Win32Defs.RegSAM.AllAccess);
        }

        private bool GinaIsMissing(string ginaPath)
        {
            // Example: for GinaDll x.dll with system directory C:\Windows\system32, a manifest
            // node matches if its path is x.dll or C:\Windows\system32\x.dll.
            string ginaFqp = PathUtils.FullPath(GetSystemDirectory(), ginaPath);
            string[] expectedPaths = new[] { ginaPath, ginaFqp };
            return !ArePathsInManifest(parameters.ManifestCatalog.NewLocalManifest, expectedPaths);
        }

        private bool ArePathsInManifest(IStreamingManifest manifest, string[] paths)
        {
            // Stops at the first matching node; an empty manifest finds no match, so the value
            // counts as missing and is deleted.
            foreach (ManifestNode node in manifest)
            {
                if (IsGoodPath(node.Path, paths))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsGoodPath(string path, string[] expectedPaths)
        {
            foreach (string expectedPath in expectedPaths)
            {
                if (string.Compare(path, expectedPath, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static string GetSystemDirectory()
        {
            return T.Self.GetFutureSystem().SystemDirectory;
        }
    }
}
