/*
 * Checks whether the drives backed up in a base image, app layer or CVD line up with the fixed
 * drives of a target container's machine. Each public entry point picks a DriveValidatorType and
 * hands the drive lists to a shared pipeline: GetOnlyBackedUpDrives keeps only the backed-up
 * drives, and Validate compares drive names and disk numbers. ValidateDriveSize adds a used-space
 * check for CVDs, and ValidateSystemDrives handles the system-drive-only case. Problems come back
 * ordered blocking-first, and callers keep only the first one, so null means no issue or nothing
 * to compare.
 */
using System.Linq;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public class DriveLetterValidator : IDriveLetterValidator
    {
        /// <summary>
        /// Used only for the trace line in ValidateByBiDrives.
        /// </summary>
        private readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(DriveLetterValidator));

        #region Drive Letter Validator Type

        /// <summary>
        /// Selects the message key, the problem code, whether disk numbers are compared and whether
        /// the problem blocks; each public entry point fixes one value.
        /// </summary>
        private enum DriveValidatorType
        {
            DeviceCvd,
            DeviceBaseLayer,
            DeviceAppLayer,
            BaseLayerDevice,
            BaseLayerDeviceSystemDrives
        }

        #endregion

        #region Drive Letter Information 
        /// <summary>
        /// Returns null instead of an empty array, and the downstream methods treat null as "skip
        /// validation".
        /// </summary>
        private DriveInformation[] GetDriveInformation(ContainerCharacteristics characteristics)
        {
            //This is a backward compatibility behavior, if we do not have the drive issues (The machine is not assigned on all the 
            //containers on the server) we will not invlidate the drives
            if ((characteristics == null) || (characteristics.MachineInventory == null) ||
                (characteristics.MachineInventory.FixedDrives == null) || (characteristics.MachineInventory.FixedDrives.Length == 0))
            {
                return null;
            }

            return characteristics.MachineInventory.FixedDrives;
        }
        #endregion Drive Letter Information 

        /// <summary>
        /// Routes through ValidateByDeviceDrives, which swaps source and target so the container's
        /// drives are checked against the image rather than the other way round.
        /// </summary>
        public ValidationProblem ValidateByContainerDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory, ContainerCharacteristics characteristics)
        {
            return ValidateByDeviceDrives(baseImage, baseImageMachineInventory, characteristics, DriveValidatorType.BaseLayerDevice);
        }

        /// <summary>
        /// Uses the system-drives path, which only checks that every backed-up image drive is the
        /// system drive and ignores the container drive list beyond its null check.
        /// </summary>
        public ValidationProblem ValidateByBiSystemDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory, ContainerCharacteristics characteristics)
        {
            return ValidateByBiDrives(baseImage, baseImageMachineInventory, characteristics, DriveValidatorType.BaseLayerDeviceSystemDrives);
        }

        public ValidationProblem ValidateByBiDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory, ContainerCharacteristics containerCharacteristics)
        {
            // Any LayerType other than Base, not only app layers, is validated as DeviceAppLayer.
            var driveType = baseImage.LayerType.Equals(LayerType.Base)
                    ? DriveValidatorType.DeviceBaseLayer
                    : DriveValidatorType.DeviceAppLayer;

            return ValidateByBiDrives(baseImage, baseImageMachineInventory, containerCharacteristics, driveType);
        }

        #region Validation Logic

        /// <summary>
        /// Validates CVD\BI drives.
        /// </summary>
        /// <param name="sourceDriveInformation">The CVD/BI drive information.</param>
        /// <param name="targetDriveInformation">The container drive information.</param>
        /// <param name="driveValidatorType">The requested drive validation type.</param>
        /// <param name="machineOSVersion">The version of the operating system of the machine.</param>
        /// <returns>Null if there is no validation issue.
        /// Validation problem if there is one.</returns>
        private System.Collections.Generic.List<ValidationProblem> ValidateDrives(DriveInformation[] sourceDriveInformation, DriveInformation[] targetDriveInformation, DriveValidatorType driveValidatorType, OSVersion machineOSVersion)
        {
            // An empty list, never null, so callers can always call FirstOrDefault on the result.
            var validationProblems = new System.Collections.Generic.List<ValidationProblem>();

            if ((targetDriveInformation == null) || (sourceDriveInformation == null))
            {
                return validationProblems;
            }

            // Name and disk-number problems come before size problems, so a size mismatch is
            // returned by the callers only when nothing else was found.
            validationProblems.AddRange(Validate(sourceDriveInformation, targetDriveInformation, driveValidatorType, machineOSVersion));

            if (driveValidatorType == DriveValidatorType.DeviceCvd)
            {
                validationProblems.AddRange(ValidateDriveSize(sourceDriveInformation, targetDriveInformation));
            }

            return validationProblems;
        }

        /// <summary>
        /// Validates the drive size of each source drive with the correspondent on the target, when they exist.
        /// </summary>
        /// <param name="sourceDrives">The Source drives.</param>
        /// <param name="targetDrives">The target drives.</param>
        /// <returns>An empty collection if all the source drives match in size with Target drives. Otherwise it will return a collection as follows:
        /// Each validation problem will contain the list of sourceDrives in the first string of TitleArguments and the list of target drives in the second.</returns>
        private System.Collections.Generic.List<ValidationProblem> ValidateDriveSize(DriveInformation[] sourceDrives, DriveInformation[] targetDrives)
        {
            // Yields one problem per source drive whose used space does not fit, but every problem
            // carries the full drive lists, not just the offending drive.
            var driveSizeMismatchProblem = new System.Collections.Generic.List<ValidationProblem>();
            foreach (var sourceDrive in sourceDrives)
            {
                // Matches on the raw Name with a case-sensitive Equals, unlike Validate, which
                // compares normalized names; "C:\" and "c:\" do not match here.
                var matchingTargetDrive = targetDrives.FirstOrDefault(d => d.Name.Equals(sourceDrive.Name));
                if (matchingTargetDrive != null)
                {
                    // Example: a source drive with Totalsize 100 and Freespace 30 has 70 used; a
                    // matching target with Totalsize 60 triggers the problem, while one with 80
                    // does not.
                    var usedSourceDriveSize = sourceDrive.Totalsize - sourceDrive.Freespace;
                    if (usedSourceDriveSize > matchingTargetDrive.Totalsize)
                    {
                        driveSizeMismatchProblem.Add(new ValidationProblem {
                            Blocking = false,
                            Code = ValidationProblemCode.DriveSizeMismatch,
                            TitleKey = "DriveSizeMismatchCvdAndDevice",
                            TitleArguments = new[]
                            { 
                                string.Join(",", sourceDrives.Select(d => GetDriveName(d.Name)).ToArray()),
                                string.Join(",", targetDrives.Select(d => GetDriveName(d.Name)).ToArray())
                             }
                        });
                    }
                }
            }
            return driveSizeMismatchProblem;
        }

        private System.Collections.Generic.List<ValidationProblem> ValidateSystemDrives(DriveInformation[] sourceDrives, DriveInformation[] targetDrives, DriveValidatorType type, OSVersion machineOSVersion)
        {
            var validationResult = new System.Collections.Generic.List<ValidationProblem>();
            // The target drives are not consulted per drive; they only appear in the message text.
            foreach (var sourceDrive in sourceDrives)
            {
                if (!IsSystemDrive(GetDriveName(sourceDrive.Name)))
                {
                    // Adds one identical-looking problem for each non-system drive, e.g. backed-up
                    // "c;d;e" yields two entries, of which only the first is used by
                    // ValidateByBiDrives.
                    validationResult.Add(CreateDriveNumberMismatchProblem(sourceDrives, targetDrives, type));
                }
            }

            return validationResult;
        }

        private System.Collections.Generic.List<ValidationProblem> Validate(DriveInformation[] sourceDrives, DriveInformation[] targetDrives, DriveValidatorType type, OSVersion machineOSVersion)
        {
            var validationResult = new System.Collections.Generic.List<ValidationProblem>();

            // A missing target and a disk-number mismatch are mutually exclusive for one source
            // drive, since the number check requires a found target.
            foreach (var sourceDrive in sourceDrives)
            {
                // Compares normalized names, so "C:\" on one side matches "c:\" or "c" on the
                // other.
                var targetDrive = targetDrives.FirstOrDefault(d => GetDriveName(sourceDrive.Name) == GetDriveName(d.Name));
                if (targetDrive == null)
                {
                    validationResult.Add(CreateDriveMismatchProblem(sourceDrives, targetDrives, type));
                }

                // Disk numbers are ignored for BaseLayerDevice, so the container-versus-image
                // direction only reports missing drives.
                if ((type != DriveValidatorType.BaseLayerDevice) 
                    && (targetDrive != null)
                    && (targetDrive.DiskNumber != sourceDrive.DiskNumber))
                {
                    validationResult.Add(CreateDriveNumberMismatchProblem(sourceDrives, targetDrives, type));
                }
            }

            // Puts blocking problems first so FirstOrDefault in the callers picks a blocking
            // problem when one exists; Union also drops entries that compare equal.
            return validationResult.Where(p => p.Blocking).Union(validationResult.Where(p => !p.Blocking)).ToList();  
        }

        private bool IsSystemDrive(string driveLatter)
        {
            // Expects an already normalized name; "C:\" would not match because the ":\" must be
            // stripped first by GetDriveName.
            return driveLatter.ToLower().Equals("c");
        }

        #endregion Validation Logic

        #region Validation Problem Creation

        private ValidationProblem CreateDriveMismatchProblem(DriveInformation[] sourceDrives, DriveInformation[] targetDrives, DriveValidatorType type)
        {
            // The defaults remain only for a type with no branch below, which in the shown callers
            // is never BaseLayerDeviceSystemDrives, since that path never reports a missing drive.
            var key = string.Empty;
            var validationCode = ValidationProblemCode.CvdDriveMismatch;

            if (type.Equals(DriveValidatorType.DeviceCvd))
            {
                key = "DriveMismatchCvdAndDevice";
                validationCode = ValidationProblemCode.CvdDriveMismatch;
            }
            
            if(type.Equals(DriveValidatorType.DeviceBaseLayer))
            {
                key = "DriveMismatchBaseLayerAndDevice";
                validationCode  = ValidationProblemCode.BaseLayerDriveMismatch;
            }

            if (type.Equals(DriveValidatorType.DeviceAppLayer))
            {
                key = "DriveMismatchAppLayerAndDevice";
                validationCode = ValidationProblemCode.BaseLayerDriveMismatch;
            }

            if (type.Equals(DriveValidatorType.BaseLayerDevice))
            {
                key = "DriveMismatchDeviceAndBaseLayer";
                validationCode = ValidationProblemCode.DeviceDriveMismatch;
            }

            // Lists only normalized letters, e.g. "c,d", with no disk numbers.
            var firstDriveList = string.Join(",", sourceDrives.Select(t => GetDriveName(t.Name)).ToArray());
            var secondDriveList = string.Join(",", targetDrives.Select(t => GetDriveName(t.Name)).ToArray());

            // Missing drives block for the CVD and image-to-container directions but only warn for
            // the container-to-image direction.
            if (type != DriveValidatorType.BaseLayerDevice)
            {
                return new ValidationProblem()
                {
                    Blocking = true,
                    Code = validationCode,
                    TitleKey = key,
                    TitleArguments = new[] { firstDriveList, secondDriveList }
                };
            }

            // The arguments are swapped back because ValidateByDeviceDrives passed the container
            // drives as the source, so the image list still comes first in the message.
            return new ValidationProblem()
            {
                Blocking = false,
                Code = validationCode,
                TitleKey = key,
                TitleArguments = new[] { secondDriveList, firstDriveList }
            };
        }

        private ValidationProblem CreateDriveNumberMismatchProblem(DriveInformation[] sourceDrives, DriveInformation[] targetDrives, DriveValidatorType type)
        {
            var key = string.Empty;
            var validationCode = ValidationProblemCode.CvdDriveNumberMismatch;
            // Never changed below, so disk-number and system-drive problems always warn and never
            // block.
            var blocking = false;

            if (type.Equals(DriveValidatorType.DeviceCvd))
            {
                key = "DriveNumberMismatchCvdAndDevice";
                validationCode = ValidationProblemCode.CvdDriveNumberMismatch;
            }

            if (type.Equals(DriveValidatorType.DeviceBaseLayer))
            {
                key = "DriveNumberMismatchBaseLayerAndDevice";
                validationCode = ValidationProblemCode.BaseLayerDriveNumberMismatch;
            }

            if (type.Equals(DriveValidatorType.DeviceAppLayer))
            {
                key = "DriveNumberMismatchAppLayerAndDevice";
                validationCode = ValidationProblemCode.BaseLayerDriveNumberMismatch;
            }

            // BaseLayerDevice has no branch here; it never reaches this method because Validate
            // skips the disk-number check for that type.
            if (type.Equals(DriveValidatorType.BaseLayerDeviceSystemDrives))
            {
                key = "ProvisioningProhibitedNonSystem";
                validationCode = ValidationProblemCode.SystemDriveMismatch;
            }

            // Each entry pairs the letter with its disk number, e.g. "c (0),d (1)".
            var firstDriveList = string.Join(",", sourceDrives.Select(t => GetDriveName(t.Name) + " (" + t.DiskNumber + ")").ToArray());
            var secondDriveList = string.Join(",", targetDrives.Select(t => GetDriveName(t.Name) + " (" + t.DiskNumber + ")").ToArray());

            return new ValidationProblem()
            {
                Blocking = blocking,
                Code = validationCode,
                TitleKey = key,
                TitleArguments = new[] { firstDriveList, secondDriveList }
            };
        }
        #endregion Validation Problem Creation

        #region Private Methods

        /// <summary>
        /// Validates the Base image\app image target Drive information.
        /// </summary>
        /// <param name="baseImage">The BI to be mounted.</param>
        /// <param name="baseImageMachineInventory">The BI machine inventory.</param>
        /// <param name="containerCharacteristics">The container characteristics.</param>
        /// <param name="type">The requested type of validation.</param>
        /// <returns>Validation Problem if last validation failed, otherwise, null.</returns>
        private ValidationProblem ValidateByBiDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory, ContainerCharacteristics containerCharacteristics, DriveValidatorType type)
        {
            if ((baseImage == null) || (baseImage.BiDriveLetters == null))
            {
                return null;
            }

            var drives = "";

            // Built only for the trace message; the actual null and empty check is done by
            // GetDriveInformation below.
            if (containerCharacteristics.MachineInventory != null &&
                containerCharacteristics.MachineInventory.FixedDrives != null)
            {
                drives = string.Join(",",
                                     containerCharacteristics.MachineInventory.FixedDrives.Select(
                                         t => t.Name + "-" + t.DiskNumber).ToArray());
            }

            logger.TraceFormat(
                "Starting ValidateByBIDrives for image {0} with backedup drives: {1}, out of all drives: {2}, characteristics has: {3}",
                baseImage.BIID, baseImage.BiDriveLetters,
                string.Join(",", baseImageMachineInventory.FixedDrives.Select(t => t.Name + "-" + t.DiskNumber).ToArray()), drives);

            var targetDriveInformation = GetDriveInformation(containerCharacteristics);
            if (targetDriveInformation == null)
            {
                return null;
            }

            var sourceDriveInformation = GetOnlyBackedUpDrives(baseImage.BiDriveLetters, baseImageMachineInventory.FixedDrives);
            var machineOSVersion = GetOSVersionFromContainerCharactersitics(containerCharacteristics);

            // The system-drive check runs before the Windows 8.0 exemption, so it applies
            // regardless of OS version.
            if (type == DriveValidatorType.BaseLayerDeviceSystemDrives)
            {
                var validationProblems = ValidateSystemDrives(sourceDriveInformation, targetDriveInformation, type, machineOSVersion);
                return validationProblems.FirstOrDefault();
            }

            // For the name and disk-number checks, machines reported as Win8_0 skip validation
            // entirely and get no problem.
            if (OSVersion.Win8_0 == machineOSVersion)
            {
                return null;
            }

            // Returns the first problem after ordering, so a blocking problem is preferred over a
            // warning.
            return ValidateDrives(sourceDriveInformation, targetDriveInformation, type, machineOSVersion).FirstOrDefault();
        }

        /// <summary>
        /// Validates the Device Drive information.
        /// </summary>
        /// <param name="baseImage">The BI to be mounted.</param>
        /// <param name="baseImageMachineInventory">The BI machine inventory.</param>
        /// <param name="containerCharacteristics">The container characteristics.</param>
        /// <param name="type">The requested type of validation.</param>
        /// <returns>Validation Problem if last validation failed, otherwise, null.</returns>
        private ValidationProblem ValidateByDeviceDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory, ContainerCharacteristics containerCharacteristics, DriveValidatorType type)
        {
            if ((baseImage == null) || (baseImage.BiDriveLetters == null))
            {
                return null;
            }

            // Not checked for null here; ValidateDrives returns an empty list when either side is
            // null, so the result becomes null.
            var targetDriveInformation = GetDriveInformation(containerCharacteristics);

            var sourceDriveInformation = GetOnlyBackedUpDrives(baseImage.BiDriveLetters, baseImageMachineInventory.FixedDrives);
            var machineOSVersion = GetOSVersionFromContainerCharactersitics(containerCharacteristics);

            // Source and target are swapped: every container drive must exist among the backed-up
            // image drives, which is the reverse of ValidateByBiDrives.
            return ValidateDrives(targetDriveInformation, sourceDriveInformation, type, machineOSVersion).FirstOrDefault();
        }

        public ValidationProblem ValidateByCvdDrives(Pvd cvd, MachineInventory cvdMachineInventory, ContainerCharacteristics containerCharacteristics)
        {
            var targetDriveInformation = GetDriveInformation(containerCharacteristics);
            // A missing CVD inventory yields a null source, which ValidateDrives turns into no
            // problem.
            var sourceDriveInformation = (cvdMachineInventory == null) ? 
                null : GetOnlyBackedUpDrives(cvd.PvdDriveLetters, cvdMachineInventory.FixedDrives);
            var machineOSVersion = GetOSVersionFromContainerCharactersitics(containerCharacteristics);

            // DeviceCvd is the only type that also gets the used-space size check.
            return ValidateDrives(sourceDriveInformation, targetDriveInformation, DriveValidatorType.DeviceCvd, machineOSVersion).FirstOrDefault();
        }

        /// <summary>
        /// Normalizes the whole list before splitting, e.g. "C:\;D:\" becomes "c;d" and then
        /// ["c","d"]; matching drives keep their order from allDrives.
        /// </summary>
        public DriveInformation[] GetOnlyBackedUpDrives(string backedupDriveNames, DriveInformation[] allDrives)
        {
            var driveNames = GetDriveName(backedupDriveNames).Split(';');
            return allDrives.Where(d => driveNames.Contains(GetDriveName(d.Name))).ToArray();
        }

        private string GetDriveName(string driveName)
        {
            // Only the exact ":\" suffix is removed, so "C:\" becomes "c" but "D:" becomes "d:"
            // and will not match a "d" entry.
            return driveName.ToLower().Replace(@":\", string.Empty);
        }

        /// <summary>
        /// Protected virtual, so a subclass can supply the OS version instead of OSUtil; the result
        /// gates the Win8_0 exemption in ValidateByBiDrives.
        /// </summary>
        protected virtual OSVersion GetOSVersionFromContainerCharactersitics(ContainerCharacteristics containerCharacteristics)
        {
            return OSUtil.GetOs(containerCharacteristics);
        }
        #endregion Private Methods
    }
}
