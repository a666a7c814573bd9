/*
 * Builds fresh, staged copies of the local base image hives in the image cache and seeds them with
 * a minimum of content copied from the running system. For each local base image hive the path is
 * translated into the staging area, the target folder is created, any old file is deleted, and an
 * empty hive is created that takes its file security from the local hive, adjusted for the machine
 * SID. The SYSTEM and SOFTWARE hives are then loaded under temporary names, filled by cloning keys
 * and values from the live "system" and "software" keys or by creating empty keys, and unloaded
 * again. The default control set name is read from the live SYSTEM hive once, in the constructor,
 * and reused by every injection.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Ralsalia.Common;

using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class BeeNuc
    {
        static readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(BeeNuc));

        private readonly IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();
        private readonly IWin32Security win32Security = T.Self.GetWin32Security();
        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private readonly SecurityIdentifier machineSid = T.Self.GetMachineSid();
        private string defaultControlSetName;

        /// <summary>
        /// Resolves a name such as "ControlSet001" from the live "system" key;
        /// InjectProductOptionsKey and InjectDefaultControlSetKey rely on it.
        /// </summary>
        public BeeNuc()
        {
            var systemKeyPath = beeKeeper.GetDefaultControlSet("system");
            defaultControlSetName = PathUtils.FileName(systemKeyPath);
        }

        public void GenerateHives()
        {
            IPathTranslator translator = T.Self.CreateBeeNucPathTranslator();
            var localBaseImageHives = beeKeeper.GetLocalBaseImageHivePaths();

            // The order matters for each hive: the old file is removed before an empty hive is
            // created, and security is copied only after the file exists.
            foreach (var baseImageHive in localBaseImageHives)
            {
                var stagedHive = translator.TranslatePath(baseImageHive);

                PrepareHiveDirAndCleanExisting(stagedHive);

                CreateHiveWithProperAcls(stagedHive, baseImageHive);

                InjectBasicContent(stagedHive);
            }
        }

        private void InjectBasicContent(string stagedHive)
        {
            var hiveName = PathUtils.FileName(stagedHive);

            // Names are compared case-insensitively; hives other than SYSTEM and SOFTWARE are
            // created empty and left empty.
            if (IsSystemHive(hiveName))
            {
                InjectContentToSystemHive(stagedHive);
                return;
            }

            if (IsSoftwareHive(hiveName))
            {
                InjectContentToSoftwareHive(stagedHive);
                return;
            }

            logger.DebugFormat("Nothing to inject to hive at '{0}'", stagedHive);
        }

        private static bool IsSoftwareHive(string hiveName)
        {
            return StringUtils.EqualsIgnoreCase(hiveName, "software");
        }

        private static bool IsSystemHive(string hiveName)
        {
            return StringUtils.EqualsIgnoreCase(hiveName, "system");
        }

        private void InjectContentToSoftwareHive(string stagedHive)
        {
            logger.DebugFormat("Injecting content to SOFTWARE hive at '{0}'", stagedHive);

            // The staged hive stays loaded as "MirageSoftware" only inside this block; every key
            // path below is built under that mount name.
            using (T.Self.CreateLoadedHive("MirageSoftware", stagedHive))
            {
                InjectEmptyKey("\\Classes\\*");
                InjectEmptyKey("\\Ralsalia\\Mirage Desktop Service");
                // Copies the values of CurrentVersion from the live "software" key into the staged
                // hive.
                InjectCurrentKeyValues("Microsoft\\Windows NT\\CurrentVersion");
            }
        }

        private void InjectCurrentKeyValues(string keyPath)
        {
            var currentKeyPath = PathUtils.FullPath("software", keyPath);
            var injectKeyPath = PathUtils.FullPath("MirageSoftware", keyPath);
            T.Self.CloneValues(currentKeyPath, injectKeyPath);
        }

        private void InjectEmptyKey(string relativeKeyPath)
        {
            var injectKeyPath = PathUtils.FullPath("MirageSoftware", relativeKeyPath);
            CreateEmptyKey(injectKeyPath);
        }

        private void InjectContentToSystemHive(string stagedHive)
        {
            logger.DebugFormat("Injecting content to SYSTEM hive at '{0}'", stagedHive);
            
            // Select is cloned from the live hive, so its Default index refers to the same control
            // set whose name was read in the constructor.
            using (T.Self.CreateLoadedHive("MirageSystem", stagedHive))
            {
                InjectSystemSelectKey();
                InjectDefaultControlSetKey();
                InjectProductOptionsKey();
            }
        }

        private void InjectProductOptionsKey()
        {
            var currentKeyPath = PathUtils.FullPath(new[] { "system", defaultControlSetName, "Control\\ProductOptions" });
            var injectKeyPath = PathUtils.FullPath(new[] { "MirageSystem", defaultControlSetName, "Control\\ProductOptions" });
            T.Self.CloneSubtree(currentKeyPath, injectKeyPath);
        }

        private void InjectDefaultControlSetKey()
        {
            // Creates an empty ControlSetNNN\Services key in the staged hive; nothing is copied
            // into it.
            var keyPath = PathUtils.FullPath(new[] { "MirageSystem", defaultControlSetName, "Services" });
            CreateEmptyKey(keyPath);
        }

        private static void CreateEmptyKey(string keyPath)
        {
            // The key is opened with create semantics under HKLM and closed at once; only its
            // existence is needed.
            using (T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
                logger.TraceFormat("Created empty key at: '{0}'", keyPath);
            }
        }

        private static void InjectSystemSelectKey()
        {
            var currentKeyPath = PathUtils.FullPath("system", "\\Select");
            var injectKeyPath = PathUtils.FullPath("MirageSystem", "\\Select");
            T.Self.CloneSubtree(currentKeyPath, injectKeyPath);
        }

        private void CreateHiveWithProperAcls(string stagedHive, string localHivePath)
        {
            logger.DebugFormat("Creating empty registry hive with proper ACLs at '{0}'", stagedHive);
            T.Self.CreateEmptyRegistryHive(stagedHive);
            // The staged hive takes the security of the local hive it mirrors, specialized with
            // the machine SID.
            win32Security.CopyAndSpecializeFileSecurity(localHivePath, stagedHive, machineSid);
        }

        private void PrepareHiveDirAndCleanExisting(string stagedHive)
        {
            logger.TraceFormat("Preparing hive dir and clearing existing hive for '{0}'", stagedHive);
            var directoryName = PathUtils.DirName(stagedHive);
            win32FileSystem.CreateDirectory(directoryName);
            win32FileSystem.DeleteFile(stagedHive);
        }
    }
}
