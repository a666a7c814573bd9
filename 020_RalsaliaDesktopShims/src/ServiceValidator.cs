using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;

using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Checks one driver service in the merged SYSTEM hive before commit. It reports a missing key,
    /// a start value above the allowed maximum, a missing driver file, and, when an old manifest is
    /// given, a changed image path or changed driver contents.
    /// </summary>
    public class ServiceValidator
    {
        string detailedDescription;
        string serviceName;
        string loadedOrigSystemHive;
        IStreamingManifest oldMachineManifest;
        IStreamingManifest machineManifest;
        IPreCommitReport report;
        string serviceKeyName;
        int maxServiceStartType;
        HashSet<string> servicesToCheckInSysWow64;

        static internal readonly ILogger logger = LogFactory.GetLogger(typeof(ServiceValidator));

        public ServiceValidator(string detailedDescription, string serviceName, string loadedSystemHive, string loadedOrigSystemHive, IStreamingManifest oldMachineManifest, IStreamingManifest machineManifest, IPreCommitReport report, int maxServiceStartType)
        {
            this.detailedDescription = detailedDescription;
            this.serviceName = serviceName;
            // The key path is built once here, so the service name and loaded hive are fixed for
            // the life of this instance.
            this.serviceKeyName = PathUtils.FullPath(loadedSystemHive, @"\Services", serviceName);
            this.loadedOrigSystemHive = loadedOrigSystemHive;
            this.oldMachineManifest = oldMachineManifest;
            this.machineManifest = machineManifest;
            this.report = report;
            this.maxServiceStartType = maxServiceStartType;

            BuildServicesToCheckInSysWow64();
        }

        void BuildServicesToCheckInSysWow64()
        {
            // The configured list is split on ';' with empty entries dropped, so "a;;b;" gives two
            // names. Lookups ignore case.
            string servicesList = T.Self.GetConfiguration().GetConfigString("servicesToCheckInSysWow64");
            string[] sigList = servicesList.Split(new string[] { ";"}, StringSplitOptions.RemoveEmptyEntries);

            servicesToCheckInSysWow64 = new HashSet<string>(sigList, StringComparer.OrdinalIgnoreCase);
        }

        public void Validate()
        {
            // The key is disposed on every return path, including the early ones.
            using (INativeKey serviceKey = OpenServiceKey())
            {
                if (serviceKey == null)
                {
                    ReportMissingServiceKeyError();
                    return;
                }

                // Start value and image checks below only cover kernel drivers. User-mode services
                // are skipped before any error can be reported for them.
                if (IsUserModeService(serviceKey))
                {
                    logger.TraceFormat("Skipping validation for user-mode service {0}", serviceName);
                    return;
                }

                ValidateStartValue(serviceKey);
                ValidateImage(serviceKey);

                logger.TraceFormat("Validation for service {0} completed.", serviceName);
            }
        }

        /// <summary>
        /// Any type bit in this mask marks the service as user-mode. For example, type 0x10 gives
        /// 0x10 &amp; 0x30 = 0x10, so it is skipped, while type 0x1 gives 0 and is validated.
        /// </summary>
        readonly UInt32 UserModeServiceTypeMask = 0x30;

        bool IsUserModeService(INativeKey serviceKey)
        {
            NativeRegistryValue value = serviceKey.GetValue(Win32Defs.REG_SERVICE_TYPE);
            // A missing or short Type value counts as a driver, so the service still gets
            // validated rather than skipped.
            if (value == null || value.data == null || value.dataSize < 4)
            {
                return false;
            }

            uint serviceType = value.AsDword();
            return ((serviceType & UserModeServiceTypeMask) != 0);
        }

        void ValidateStartValue(INativeKey serviceKey)
        {
            NativeRegistryValue value = serviceKey.GetValue(Win32Defs.REG_SERVICE_START);
            if (value == null || value.dataSize < 4)
            {
                ReportNoStartValueError();
                return;
            }

            uint startValue = value.AsDword();
            // The start values compare numerically, from Boot (0) up to Disabled (4). With a
            // maximum of 3, a value of 4 is reported as disabled.
            if (startValue > maxServiceStartType)
            {
                ReportServiceDisabledError(startValue);
            }
        }

        void ValidateImage(INativeKey serviceKey)
        {
            string imagePath = GetImagePath(serviceKey);

            ValidateImagePath(imagePath);

            // The upgrade checks run only when an old manifest exists. Without one there is
            // nothing to compare against, so only the presence of the file is validated.
            if (!ShouldCheckForUpgrade())
            {
                return;
            }

            CheckForImagePathChange(imagePath);
            CheckForUpgrade(imagePath);
        }

        bool ShouldCheckForUpgrade()
        {
            return oldMachineManifest != null;
        }

        void CheckForImagePathChange(string newImagePath)
        {
            // Without the original hive there is no old image path, so the path-change check is
            // silently skipped.
            if (loadedOrigSystemHive == null)
            {
                return;
            }

            string origServiceKeyName = PathUtils.FullPath(loadedOrigSystemHive, @"\Services", serviceName);
            using (INativeKey origServiceKey = OpenServiceKey(origServiceKeyName))
            {
                if (origServiceKey == null)
                {
                    return;
                }

                string oldImagePath = GetImagePath(origServiceKey);
                // The comparison ignores case, so paths that differ only in letter case are not
                // reported.
                if (String.Compare(oldImagePath, newImagePath, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    ReportDriverImagePathChangedError(newImagePath, oldImagePath);
                }
            }
        }

        void CheckForUpgrade(string imagePath)
        {
            FileEntry oldDriverFile = GetFileFromManifest(oldMachineManifest, imagePath);
            if (oldDriverFile == null)
            {
                // The driver file didn't exist before committing the image,
                // so this is not an upgrade.
                return;
            }

            FileEntry newDriverFile = GetFileFromManifest(machineManifest, imagePath);
            if (newDriverFile == null)
            {
                // The new driver doesn't exist in the committed manifest.
                // Missing service will be handled by a separate logic.
                return;
            }

            // Contents are compared by data signature alone. A file that was renamed or had only
            // its metadata changed still counts as unchanged.
            if (oldDriverFile.DataSignature == newDriverFile.DataSignature)
            {
                // Driver didn't change in the upgrade.
                return;
            }

            ReportDriverFileChangedError(imagePath);
        }

        void ValidateImagePath(string imagePath)
        {
            if (GetFileFromManifest(machineManifest, imagePath) != null)
            {
                return;
            }

            // The SysWow64 fallback applies only to configured services. Every other service is
            // reported as soon as its file is absent from the main path.
            if (!servicesToCheckInSysWow64.Contains(serviceName))
            {
                ReportMissingDriverError(imagePath);
                return;
            }

            if (GetFileFromManifest(machineManifest, ImagePathInSysWow64(imagePath)) != null)
            {
                return;
            }

            ReportMissingDriverError(imagePath);
        }

        /// <summary>
        /// Swaps the system directory for its sibling syswow64 and keeps the file name. For
        /// example, C:\Windows\System32\drivers\x.sys becomes C:\Windows\syswow64\drivers\x.sys.
        /// </summary>
        string ImagePathInSysWow64(string imagePath)
        {
            string fileName = PathUtils.FileName(imagePath);
            string fullDirName = T.Self.GetFutureSystem().SystemDirectory;
            string parentDirName = PathUtils.DirName(fullDirName);
            string syswow64Dir = PathUtils.FullPath(parentDirName, @"\syswow64");
            return PathUtils.FullPath(syswow64Dir, @"drivers", fileName);
        }

        FileEntry GetFileFromManifest(IStreamingManifest manifest, string path)
        {
            ManifestNode node = T.Self.GetNodeFromManifest(manifest, path);
            // Anything that is not a plain file, such as a directory node at the path, counts as
            // missing.
            if (node == null || node.Type != EntryType.File)
            {
                return null;
            }

            return (FileEntry)node;
        }

        string GetImagePath(INativeKey serviceKey)
        {
            NativeRegistryValue value = serviceKey.GetValue(Win32Defs.REG_SERVICE_IMAGE_PATH);
            string imagePath = value.AsString();
            // An image path that is absent or shorter than two characters falls back to the
            // default drivers\<service>.sys under the future system directory.
            if (imagePath == null || imagePath.Length < 2)
            {
                return DefaultImagePath();
            }

            return T.Self.NormalizeImagePath(imagePath);
        }

        INativeKey OpenServiceKey()
        {
            return OpenServiceKey(serviceKeyName);
        }

        INativeKey OpenServiceKey(string keyName)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyName, Win32Defs.RegSAM.Read);
        }

        string DefaultImagePath()
        {
            string systemDirName = T.Self.GetFutureSystem().SystemDirectory;
            return string.Format(@"{0}\{1}\{2}.{3}", systemDirName, Constants.DriversDirectory, serviceName, Constants.SysFileExtension);
        }

        // Report functions

        void ReportMissingServiceKeyError()
        {
            string messageTemplate = EventCode.GetDesktopMessage((long)DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_MISSING_SERVICE_KEY_DESC);
            string FirstLine = string.Format(messageTemplate, serviceName);

            ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_MISSING_SERVICE_KEY, FirstLine);
        }

        void ReportServiceDisabledError(uint startValue)
        {
            string messageTemplate = EventCode.GetDesktopMessage((long)DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_SERVICE_DISABLED_DESC);
            string FirstLine = string.Format(messageTemplate, serviceName, ServiceStartName(startValue), ServiceStartName((uint)maxServiceStartType));

            ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_SERVICE_DISABLED, FirstLine);
        }

        string ServiceStartName(uint startValue)
        {
            switch (startValue)
            {
                case 0:
                    return "Boot (0)";
                case 1:
                    return "System (1)";
                case 2:
                    return "Auto (2)";
                case 3:
                    return "Demand (3)";
                case 4:
                    return "Disabled (4)";
                default:
                    return string.Format("Invalid ({0})", startValue);
            }
        }

        void ReportNoStartValueError()
        {
            string messageTemplate = EventCode.GetDesktopMessage((long)DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_NO_START_VALUE_DESC);
            string FirstLine = string.Format(messageTemplate, serviceName);

            ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_NO_START_VALUE, FirstLine);
        }

        void ReportDriverFileChangedError(string imagePath)
        {
            string messageTemplate = EventCode.GetDesktopMessage((long)DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_DRIVER_FILE_CHANGED_DESC);
            string firstLine = string.Format(messageTemplate, serviceName, imagePath);

            ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_DRIVER_FILE_CHANGED, firstLine);
        }

        void ReportDriverImagePathChangedError(string newPath, string oldPath)
        {
            string messageTemplate = EventCode.GetDesktopMessage((long)DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_DRIVER_IMAGEPATH_CHANGED_DESC);
            string firstLine = string.Format(messageTemplate, serviceName, newPath, oldPath);

            ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_DRIVER_IMAGEPATH_CHANGED, firstLine);
        }

        void ReportMissingDriverError(string imagePath)
        {
            string messageTemplate = EventCode.GetDesktopMessage((long)DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_MISSING_DRIVER_DESC);
            string FirstLine = string.Format(messageTemplate, serviceName, imagePath);

            ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_SERVICE_MISSING_DRIVER, FirstLine);
        }

        void ReportError(DesktopMessageCode code, string description)
        {
            // Every report gets the shared detailed description appended on a new line.
            report.ReportError(code, description + "\r\n" + detailedDescription);
        }

        public static bool ServiceHasEnumSubkey(string serviceName)
        {
            // This reads CurrentControlSet, not the loaded hive, so it reflects the running
            // machine and not the image.
            string keyName = PathUtils.FullPath(Constants.CurrentControlSet, @"\Services", serviceName, @"Enum");
            using (INativeKey enumKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyName, Win32Defs.RegSAM.Read))
            {
                if (enumKey != null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
