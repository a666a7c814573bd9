/*
 * Reports Office products that remain in the CVD while a base-image update takes Office out of the
 * layers. After the inventories are superimposed, OfficeIsRemoved checks two things: no new-layer
 * program has an upgrade code matching the Office prefix and suffix, and at least one old-layer
 * program does. It collects those old-layer codes. Validate then flags each CVD program that
 * matches the pattern but whose code is not among them. The result is null when nothing conflicts;
 * otherwise it is a problem carrying the configured code and the conflicting display names joined
 * by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Validator for 32bit to 64bit migration after BI. If Office 2007 is removed completely check if it is reverted by CVD.
    /// If Office 2007 is reverted in CVD the validation fails.
    /// </summary>
    public class Office2007ConflictValidator : ProgramFilesValidator
    {
        private const string OfficeUpgradeCodePrefix = "000021";
        private const string OfficeUpgradeCodePostfix = "F01FEC";

        /// <summary>
        /// Defaults to SharedComponentsError, and only the constructor that takes a code replaces
        /// it.
        /// </summary>
        private readonly ValidationProblemCode
            validationProblemCode = ValidationProblemCode.SharedComponentsError;

        private readonly ILogger logger = LogFactory.GetLogger(typeof (Office2007ConflictValidator));
        /// <summary>
        /// hasConflict and removedOfficeUpgradeCodes are written anew by each Validate call and are
        /// only read within that call.
        /// </summary>
        private bool hasConflict;
        private List<string> removedOfficeUpgradeCodes;

        public Office2007ConflictValidator(ValidationProblemCode validationProblemCode)
        {
            this.validationProblemCode = validationProblemCode;
        }

        public Office2007ConflictValidator()
        {
            
        }

        public override ValidationProblem Validate(
            MachineInventory containerMachineInventory, MachineInventory oldBiMachineInventory,
            MachineInventory oldLayerMachineInventory, MachineInventory biMachineInventory,
            MachineInventory layerMachineInventory, MachineInventory cvdMachineInventory)
        {
            // This runs before any program list is read, because OfficeIsRemoved and the loop
            // below read the base-class lists OldLayersProgramList, NewLayersProgramList and
            // CvdProgramsList.
            SuperimposeProgramFiles(oldBiMachineInventory, oldLayerMachineInventory, biMachineInventory,
                                    layerMachineInventory, cvdMachineInventory);
            //Office 32bit -> 64bit BI update - check if Old layers has Office 2007 and new has not
            if (!OfficeIsRemoved(out removedOfficeUpgradeCodes))
            {
                logger.TraceFormat("Office 2007 was not completely removed");
                return null;
            }

            var conflictedProducts = new List<string>();
            hasConflict = false;
            foreach (var cvdProgram in CvdProgramsList)
            {
                if (!IsOfficeProduct(cvdProgram))
                    continue;
                // Example: the old layers held Office codes A and B, the new layers hold none, and
                // the CVD has matching codes A and C. A is skipped here, so only C's display name
                // is reported.
                if (removedOfficeUpgradeCodes.Contains(cvdProgram.UpgradeCode))
                    continue;
                conflictedProducts.Add(cvdProgram.DisplayName);
                logger.DebugFormat("Office product {0}, {1} installed in CVD and Office is removed in BI update",
                                 cvdProgram.UpgradeCode, cvdProgram.DisplayName);
                hasConflict = true;
            }

            if (hasConflict)
                return new ValidationProblem
                {
                    Code = validationProblemCode,
                    Error = StringUtils.EnumerableToString(conflictedProducts, ", ")
                };

            return null;
        }

        private bool OfficeIsRemoved(out List<string> removedUpgradeCodes)
        {
            // Any Office-pattern program left in the new layers means Office is not fully removed.
            // In that case the out list is null and the false result ends Validate early.
            if (NewLayersProgramList.Any(IsOfficeProduct))
            {
                removedUpgradeCodes = null;
                return false;
            }

            removedUpgradeCodes = OldLayersProgramList.Where(IsOfficeProduct).Select(program => program.UpgradeCode).ToList();
            // An empty list means the old layers held no Office either, so nothing was removed
            // that could conflict.
            if (removedUpgradeCodes.Count == 0)
            {
                return false;
            }

            return true;
        }

        private static bool IsOfficeProduct(AddRemoveProgram program)
        {
            // A null upgrade code counts as not Office, which keeps StartsWith from being called
            // on null.
            if (program.UpgradeCode == null)
                return false;
            return program.UpgradeCode.StartsWith(OfficeUpgradeCodePrefix) &&
                   program.UpgradeCode.EndsWith(OfficeUpgradeCodePostfix);
        }
    }
}
