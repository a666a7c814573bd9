using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Keeps the McAfee Endpoint Encryption boot chain of a GPT system partition. McAfee's loader
    /// stands in EFI\Microsoft\Boot as bootmgfw.efi (with defboot64.efi beside it) and starts the
    /// Windows boot manager under the name msboot.efi; its own files live in EFI\McAfee\Epe. The
    /// files are copied to the Windows volume before an upload, and after a commit the future
    /// boot manager is put under msboot.efi and McAfee's files are put back.
    /// </summary>
    public class McafeeEncryptionWrapper
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(McafeeEncryptionWrapper));

        public static bool McAfeeEncryptionActivated()
        {
            string statusKey = T.Self.Is64BitHive("software")
                ? Constants.McafeeEndpointEncryptionStatusKeyX64Machine
                : Constants.McafeeEndpointEncryptionStatusKeyX86Machine;
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, statusKey, Win32Defs.RegSAM.Read))
            {
                return key != null && string.Equals(NativeRegistryValue.AsString(key.GetValue(Constants.McafeeEndpointEncryptionStatusActivatedValue)),
                    Constants.McafeeEndpointEncryptionStatusActivatedValueData, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        public void PreserveSpecialGptBootFilesIfNeeded()
        {
            if (!McAfeeEncryptionActivated())
            {
                return;
            }

            string systemPartition = SystemPartitionPath();
            string preserved = PreservedPath();
            logger.DebugFormat("Preserving McAfee boot files of {0} in {1}", systemPartition, preserved);
            var fileSystem = T.Self.GetWin32FileSystem();
            string bootDirectory = PathUtils.FullPath(systemPartition, Constants.McafeeEndpointEncryptionBootDirectoryPath);
            string preservedBootDirectory = PathUtils.FullPath(preserved, Constants.McafeeEndpointEncryptionBootDirectoryPath);
            foreach (string file in new[] { Constants.BootMgfwFileName, Constants.McafeeEndpointEncryptionDefBoot64FileName })
            {
                string source = PathUtils.FullPath(bootDirectory, file);
                if (fileSystem.FileExists(source))
                {
                    fileSystem.CreateDirectory(preservedBootDirectory);
                    fileSystem.CloneFileWithMeta(source, PathUtils.FullPath(preservedBootDirectory, file));
                }
            }
            T.Self.CloneDirectoryRecursively(PathUtils.FullPath(systemPartition, Constants.McafeeEndpointEncryptionEpeDirectoryPath),
                PathUtils.FullPath(preserved, Constants.McafeeEndpointEncryptionEpeDirectoryPath));
        }

        public void FixGptSystemPartitionIfNeeded(IPivotDrafter pivotDrafter)
        {
            if (!McAfeeEncryptionActivated())
            {
                return;
            }

            string systemPartition = SystemPartitionPath();
            string preserved = PreservedPath();
            string bootDirectory = PathUtils.FullPath(systemPartition, Constants.McafeeEndpointEncryptionBootDirectoryPath);
            logger.DebugFormat("Scheduling McAfee boot files of {0} back to {1}", preserved, systemPartition);
            // The future boot manager is moved aside first, then McAfee's loader takes its name.
            pivotDrafter.MoveFileAfterBoot(PathUtils.FullPath(bootDirectory, Constants.BootMgfwFileName),
                PathUtils.FullPath(bootDirectory, Constants.McafeeEndpointEncryptionMsBootFileName));
            string preservedBootDirectory = PathUtils.FullPath(preserved, Constants.McafeeEndpointEncryptionBootDirectoryPath);
            foreach (string file in new[] { Constants.BootMgfwFileName, Constants.McafeeEndpointEncryptionDefBoot64FileName })
            {
                pivotDrafter.MoveFileAfterBoot(PathUtils.FullPath(preservedBootDirectory, file), PathUtils.FullPath(bootDirectory, file));
            }
            pivotDrafter.MoveDirAfterBoot(PathUtils.FullPath(preserved, Constants.McafeeEndpointEncryptionEpeDirectoryPath),
                PathUtils.FullPath(systemPartition, Constants.McafeeEndpointEncryptionEpeDirectoryPath));
        }

        private static string SystemPartitionPath()
        {
            // The system partition normally has no drive letter, so it is reached through GLOBALROOT;
            // paths under it are joined two parts at a time, which keeps the \\?\ prefix.
            return PathUtils.FullPathWithGlobalRootPrefix(T.Self.SeekSystemPartitionPath());
        }

        private static string PreservedPath()
        {
            return PathUtils.FullPath(T.Self.GetSystemVolume(), Constants.McafeeEndpointEncryption);
        }
    }
}
